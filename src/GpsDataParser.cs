/*
 * Reads GPS records embedded in QuickTime or MP4 movie files into a fixed static table.
 * ExtractGpsInfo first checks the ftyp brand, and whether moov holds a gps atom, to pick a movie
 * type. A count routine then walks the atom tree and leaves the table position and the per-record
 * data offset in static fields. The matching read routine follows the offset table and decodes
 * 44-byte records. All state is static and shared by these steps, so ExtractGpsInfo must run
 * before GetNextGpsData, and each call replaces the previous file's data.
 */
using System;
using System.IO;
using System.Text;

namespace ValnoRia
{
    /// <summary>
    /// One decoded GPS record. The direction letters are copied raw from bytes 25 and 26 of the
    /// record, and latitude, longitude and speed are already scaled by the reader that filled it.
    /// </summary>
    public struct GPS_INFO
    {
        public uint iTime_Hour, iTime_Min, iTime_Sec;
        public uint iDate_Year, iDate_Month, iDate_Day;
        public char bNSId, bEWId;
        public float fLatitude, fLongitude, fSpeed;
    }

    class GpsDataParser
    {
        /// <summary>
        /// The kind of file found by CheckMovieType; it selects which count and read routines
        /// ExtractGpsInfo pairs together.
        /// </summary>
        public enum eMovieType
        {
            unknown = 0,
            mov,
            mp4,
            mov_hybrid,
        }

        /// <summary>
        /// Shared scratch buffer for atom headers, brand bytes and 44-byte records; every read into
        /// it overwrites what was there before.
        /// </summary>
        private static byte[] _bTmp = new byte[60];
        /// <summary>
        /// File offsets of each GPS record, filled from the index table. Its length and that of
        /// _arrGpsData cap the entry count through LimitEntryCount.
        /// </summary>
        private static int[] _arrOffsets = new int[7200];

        private static eMovieType _eMovieType = eMovieType.unknown;
        private static int _iGpsEntryCount = 0;
        private static GPS_INFO[] _arrGpsData = new GPS_INFO[7200];

        public static int GpsEntryCount
        {
            get
            {
                return _iGpsEntryCount;
            }
        }

        /// <summary>
        /// Reverses two bytes in place and reads them with BitConverter, turning a big-endian field
        /// into its value on a little-endian machine. The caller's buffer stays swapped, so the
        /// same position must not be converted twice.
        /// </summary>
        private static Int32 ConvInt16(byte[] bTmp, int iPos)
        {
            byte temp;

            temp = bTmp[iPos + 0];
            bTmp[(iPos) + 0] = bTmp[(iPos) + 1];
            bTmp[(iPos) + 1] = temp;
            return BitConverter.ToInt16(bTmp, iPos);
        }

        /// <summary>
        /// Does the same in-place reversal for four bytes: on a little-endian machine, bytes 00 00
        /// 01 00 become 00 01 00 00 and read as 256.
        /// </summary>
        private static Int32 ConvInt32(byte[] bTmp, int iPos)
        {
            byte temp;

            temp = bTmp[iPos + 0];
            bTmp[(iPos) + 0] = bTmp[(iPos) + 3];
            bTmp[(iPos) + 3] = temp;
            temp = bTmp[iPos + 1];
            bTmp[(iPos) + 1] = bTmp[(iPos) + 2];
            bTmp[(iPos) + 2] = temp;
            return BitConverter.ToInt32(bTmp, iPos);
        }

        /// <summary>
        /// Size of the atom last found by FindTagName.
        /// </summary>
        private static int _iTmpBlockSize;
        /// <summary>
        /// Byte position of the atom header being examined. FindTagName advances it across
        /// siblings, and callers add 8 to step into an atom's children.
        /// </summary>
        private static int _iSeekPos;
        /// <summary>
        /// Start of the record offset table, or for mov files the stco header; a count routine sets
        /// it for the read routines.
        /// </summary>
        private static int _iIndexDataPos;
        /// <summary>
        /// Distance added to each table offset to reach the 44-byte record.
        /// </summary>
        private static int _iOffsetFromData;

        /// <summary>
        /// Scans sibling atoms from _iSeekPos. Each 8-byte header holds a big-endian size and then
        /// a four-letter type, and non-matching atoms are skipped by their size. On a match,
        /// _iSeekPos and _iTmpBlockSize describe that atom and the stream sits just past its
        /// header; running out of bytes returns false.
        /// </summary>
        private static bool FindTagName(FileStream fs, string strTag)
        {
            fs.Seek(_iSeekPos, SeekOrigin.Begin);
            for (; ; )
            {
                if (fs.Read(_bTmp, 0, 8) != 8)
                {
                    return false;
                }
                _iTmpBlockSize = ConvInt32(_bTmp, 0);
                if (Encoding.ASCII.GetString(_bTmp, 4, 4).Equals(strTag))
                {
                    return true;
                }
                else if (_iTmpBlockSize == 0)
                {
                    //size 0: the block runs to the end of file, nothing follows it
                    return false;
                }
                else
                {
                    _iSeekPos += _iTmpBlockSize;
                    fs.Seek(_iSeekPos, SeekOrigin.Begin);
                }
            }
        }

        /// <summary>
        /// Reads the first 12 bytes and requires "ftyp" at offset 4. Brand "qt  " is split into mov
        /// or mov_hybrid by whether moov has a "gps " child, and "mp42" gives mp4. Any other brand,
        /// a missing moov or a short file gives unknown.
        /// </summary>
        private static eMovieType CheckMovieType(String strFullName)
        {
            FileStream fs;
            String strFormat;

            fs = File.Open(strFullName, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (fs == null)
            {
                return eMovieType.unknown;
            }
            if (fs.Read(_bTmp, 0, 12) != 12)
            {
                fs.Close();
                return eMovieType.unknown;
            }
            if (!(Encoding.ASCII.GetString(_bTmp, 4, 4)).Equals("ftyp"))
            {
                fs.Close();
                return eMovieType.unknown;
            }
            strFormat = Encoding.ASCII.GetString(_bTmp, 8, 4);
            if (strFormat.Equals("qt  "))
            {
                _iSeekPos = 0;
                if (!FindTagName(fs, "moov"))
                {
                    fs.Close();
                    return eMovieType.unknown;
                }
                _iSeekPos += 8;
                if (!FindTagName(fs, "gps "))
                {
                    fs.Close();
                    return eMovieType.mov;
                }
                fs.Close();
                return eMovieType.mov_hybrid;
            }
            fs.Close();
            if (strFormat.Equals("mp42"))
            {
                return eMovieType.mp4;
            }
            return eMovieType.unknown;
        }

        /// <summary>
        /// Picks the first track whose tkhd holds a zero among the two values tested below,
        /// descends mdia, minf, stbl and stsd to size a frame, and returns the entry count of that
        /// track's stco table.
        /// </summary>
        private static int GetGpsInfoCount_Mov(String strFullName)
        {
            int iHeight, iWidth, iBitCount;
            int iTrackSeekPos, iTrackBlockSize;
            FileStream fs;

            fs = File.Open(strFullName, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (fs == null)
            {
                return 0;
            }
            _iSeekPos = 0;
            if (!FindTagName(fs, "moov"))
            {
                fs.Close();
                return 0;
            }
            _iSeekPos += 8;
            for (; ; )
            {
                if (!FindTagName(fs, "trak"))
                {
                    fs.Close();
                    return 0;
                }
                iTrackSeekPos = _iSeekPos;
                iTrackBlockSize = _iTmpBlockSize;
                _iSeekPos += 8;
                if (!FindTagName(fs, "tkhd"))
                {
                    fs.Close();
                    return 0;
                }
                // Skips 74 bytes past the tkhd header to reach two 32-bit values. If either is
                // zero the loop stops with this track selected; otherwise the search resumes after
                // the whole trak.
                fs.Seek(74, SeekOrigin.Current);
                fs.Read(_bTmp, 0, 8);
                if (ConvInt32(_bTmp, 0) == 0 || ConvInt32(_bTmp, 4) == 0)
                {
                    break;
                }
                _iSeekPos = iTrackSeekPos + iTrackBlockSize;
            }

            // Searching from the tkhd position covers the remaining children of the selected trak.
            if (!FindTagName(fs, "mdia"))
            {
                fs.Close();
                return 0;
            }
            _iSeekPos += 8;
            if (!FindTagName(fs, "minf"))
            {
                fs.Close();
                return 0;
            }
            _iSeekPos += 8;
            if (!FindTagName(fs, "stbl"))
            {
                fs.Close();
                return 0;
            }
            _iSeekPos += 8;
            if (!FindTagName(fs, "stsd"))
            {
                fs.Close();
                return 0;
            }
            // After skipping 32 bytes past the stsd header, bytes 0 and 2 give width and height
            // and byte 8 gives the bit count.
            fs.Seek(32, SeekOrigin.Current);
            fs.Read(_bTmp, 0, 10);
            iWidth = ConvInt16(_bTmp, 0);
            iHeight = ConvInt16(_bTmp, 2);
            iBitCount = ConvInt16(_bTmp, 8);
            // Record data sits after one frame rounded up to 32768 bytes, plus 48. For example,
            // 1920 x 1080 x 24 bits is 6,220,800 bytes, which rounds up to 190 x 32768 =
            // 6,225,920, giving 6,225,968.
            _iOffsetFromData = (((iWidth * iBitCount * iHeight / 8) + 32767) / 32768) * 32768 + 48;
            // Moves past stsd so that stco is sought among its siblings.
            _iSeekPos += _iTmpBlockSize;

            if (!FindTagName(fs, "stco"))
            {
                fs.Close();
                return 0;
            }
            // Keeps the stco header position; GetGpsInfo_Mov adds 16 to skip the header, the
            // version/flags field and the count.
            _iIndexDataPos = _iSeekPos;
            fs.Read(_bTmp, 0, 8);
            fs.Close();
            // The entry count follows a 4-byte version/flags field.
            return ConvInt32(_bTmp, 4);

        }

        /// <summary>
        /// Used for both mp4 and mov_hybrid files. The "gps " atom under moov carries the table
        /// directly, with a fixed 48-byte data offset. Its entry count is read at payload offset 4,
        /// and the entries start 8 bytes into the payload.
        /// </summary>
        private static int GetGpsInfoCount_Mp4(String strFullName)
        {
            FileStream fs;

            fs = File.Open(strFullName, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (fs == null)
            {
                return 0;
            }
            _iSeekPos = 0;
            if (!FindTagName(fs, "moov"))
            {
                fs.Close();
                return 0;
            }
            _iSeekPos += 8;
            if (!FindTagName(fs, "gps "))
            {
                fs.Close();
                return 0;
            }
            _iSeekPos += 8;
            fs.Seek(_iSeekPos, SeekOrigin.Begin);
            _iOffsetFromData = 48;
            _iIndexDataPos = _iSeekPos + 8;
            fs.Read(_bTmp, 0, 8);
            fs.Close();
            return ConvInt32(_bTmp, 4);
        }

        /// <summary>
        /// Reads the stco table of 4-byte big-endian offsets, then decodes the record found at each
        /// offset plus the frame-sized gap. Unlike the index, record fields are read with
        /// BitConverter without swapping.
        /// </summary>
        private static void GetGpsInfo_Mov(String strFullName)
        {
            int i, iYear;
            float flatitude, flongitude, fSpeed;
            byte[] bTmp = new byte[_iGpsEntryCount * 4];
            FileStream fs = File.Open(strFullName, FileMode.Open, FileAccess.Read, FileShare.Read);

            _iSeekPos = _iIndexDataPos + 16;
            fs.Seek(_iSeekPos, SeekOrigin.Begin);
            fs.Read(bTmp, 0, _iGpsEntryCount * 4);
            for (i = 0; i < _iGpsEntryCount; i++)
            {
                _arrOffsets[i] = ConvInt32(bTmp, i * 4);
            }
            bTmp = null;
            for (i = 0; i < _iGpsEntryCount; i++)
            {
                fs.Seek(_arrOffsets[i] + _iOffsetFromData, SeekOrigin.Begin);
                fs.Read(_bTmp, 0, 44);
                iYear = BitConverter.ToInt32(_bTmp, 12);
                // A year below 2000 marks records that hold a two-digit year and float
                // coordinates, which are scaled by fixed factors, with western longitudes made
                // negative. Otherwise coordinates are integers divided by 10,000,000, so 356789012
                // becomes 35.6789012.
                if (iYear < 2000)
                {
                    iYear += 2000;
                    flatitude = BitConverter.ToSingle(_bTmp, 28) * 0.6014019f / 60;
                    flongitude = BitConverter.ToSingle(_bTmp, 32) * 0.6000377f / 60;
                    flongitude = ((char)_bTmp[26]) == 'W' ? -flongitude : flongitude;
                    fSpeed = BitConverter.ToSingle(_bTmp, 36) * 1.15078f;
                }
                else
                {
                    flatitude = BitConverter.ToInt32(_bTmp, 28) / 10000000.0f;
                    flongitude = BitConverter.ToInt32(_bTmp, 32) / 10000000.0f;
                    // For example, a stored value of 1000 becomes 10.0, then 36.0, then about
                    // 22.37.
                    fSpeed = (BitConverter.ToUInt32(_bTmp, 36) / 100.0f) * 3.6f * 0.621372f;
                }
                _arrGpsData[i].iTime_Hour = (uint)BitConverter.ToInt32(_bTmp, 0);
                _arrGpsData[i].iTime_Min = (uint)BitConverter.ToInt32(_bTmp, 4);
                _arrGpsData[i].iTime_Sec = (uint)BitConverter.ToInt32(_bTmp, 8);
                _arrGpsData[i].iDate_Year = (uint)iYear;
                _arrGpsData[i].iDate_Month = (uint)BitConverter.ToInt32(_bTmp, 16);
                _arrGpsData[i].iDate_Day = (uint)BitConverter.ToInt32(_bTmp, 20);
                _arrGpsData[i].bNSId = (char)_bTmp[25];
                _arrGpsData[i].bEWId = (char)_bTmp[26];
                _arrGpsData[i].fLatitude = flatitude;
                _arrGpsData[i].fLongitude = flongitude;
                _arrGpsData[i].fSpeed = fSpeed;
            }
            fs.Close();
        }

        /// <summary>
        /// Reads a table of 8-byte entries whose first four bytes are the big-endian record offset,
        /// then decodes each record using fixed offset-and-scale corrections.
        /// </summary>
        private static void GetGpsInfo_Mp4(String strFullName)
        {
            int i;
            byte[] bTmp = new byte[_iGpsEntryCount * 8];
            FileStream fs = File.Open(strFullName, FileMode.Open, FileAccess.Read, FileShare.Read);

            _iSeekPos = _iIndexDataPos;
            fs.Seek(_iSeekPos, SeekOrigin.Begin);
            fs.Read(bTmp, 0, _iGpsEntryCount * 8);
            for (i = 0; i < _iGpsEntryCount; i++)
            {
                _arrOffsets[i] = ConvInt32(bTmp, i * 8);
            }
            bTmp = null;
            for (i = 0; i < _iGpsEntryCount; i++)
            {
                fs.Seek(_arrOffsets[i] + _iOffsetFromData, SeekOrigin.Begin);
                fs.Read(_bTmp, 0, 44);
                _arrGpsData[i].bNSId = (char)_bTmp[25];
                _arrGpsData[i].bEWId = (char)_bTmp[26];
                _arrGpsData[i].fLatitude = (BitConverter.ToSingle(_bTmp, 28) - 187.98216f) / 3.0f;
                Console.WriteLine((BitConverter.ToSingle(_bTmp, 32) - 2199.1987f) * 0.5f);
                float f = 1.0f;
                // Only 'E' keeps the longitude positive; any other byte makes it negative.
                if(_arrGpsData[i].bEWId == 'E')
                {
                    f = +1.0f;
                }
                else
                {
                    f = -1.0f;
                }
                _arrGpsData[i].fLongitude = Math.Abs((BitConverter.ToSingle(_bTmp, 32) - 2199.1987f) * 0.5f) * f;
                _arrGpsData[i].fSpeed = BitConverter.ToSingle(_bTmp, 36);
                // Shifts the stored hour by whole 15-unit steps of the signed longitude, so the
                // longitude must already be set above. Adding 24 keeps the sum non-negative before
                // % 24. For example, hour 3 with longitude -75.4 gives (int)-75.4 = -75, then -75
                // / 15 = -5, and (3 - 5 + 24) % 24 = 22.
                _arrGpsData[i].iTime_Hour = (uint)((BitConverter.ToInt32(_bTmp, 0) + (int)_arrGpsData[i].fLongitude / 15 + 24) % 24);
                _arrGpsData[i].iTime_Min = (uint)BitConverter.ToInt32(_bTmp, 4);
                _arrGpsData[i].iTime_Sec = (uint)BitConverter.ToInt32(_bTmp, 8);
                // Stored years are two-digit, so 2000 is added.
                _arrGpsData[i].iDate_Year = (uint)BitConverter.ToInt32(_bTmp, 12) + 2000;
                _arrGpsData[i].iDate_Month = (uint)BitConverter.ToInt32(_bTmp, 16);
                _arrGpsData[i].iDate_Day = (uint)BitConverter.ToInt32(_bTmp, 20);
            }
            fs.Close();
        }

        /// <summary>
        /// Uses the same 8-byte table layout as GetGpsInfo_Mp4, but these records hold integer
        /// coordinates and a full year. Nothing is added to the year, and the longitude keeps the
        /// sign stored in the record rather than taking it from the EW byte.
        /// </summary>
        private static void GetGpsInfo_MovHybrid(String strFullName)
        {
            int i, iLat, iLong;
            uint iSpeed;
            byte[] bTmp = new byte[_iGpsEntryCount * 8];
            FileStream fs = File.Open(strFullName, FileMode.Open, FileAccess.Read, FileShare.Read);

            _iSeekPos = _iIndexDataPos;
            fs.Seek(_iSeekPos, SeekOrigin.Begin);
            fs.Read(bTmp, 0, _iGpsEntryCount * 8);
            for (i = 0; i < _iGpsEntryCount; i++)
            {
                _arrOffsets[i] = ConvInt32(bTmp, i * 8);
            }
            bTmp = null;
            for (i = 0; i < _iGpsEntryCount; i++)
            {
                fs.Seek(_arrOffsets[i] + _iOffsetFromData, SeekOrigin.Begin);
                fs.Read(_bTmp, 0, 44);
                iLat = BitConverter.ToInt32(_bTmp, 28);
                iLong = BitConverter.ToInt32(_bTmp, 32);
                iSpeed = BitConverter.ToUInt32(_bTmp, 36);

                _arrGpsData[i].iTime_Hour = (uint)BitConverter.ToInt32(_bTmp, 0);
                _arrGpsData[i].iTime_Min = (uint)BitConverter.ToInt32(_bTmp, 4);
                _arrGpsData[i].iTime_Sec = (uint)BitConverter.ToInt32(_bTmp, 8);
                _arrGpsData[i].iDate_Year = (uint)BitConverter.ToInt32(_bTmp, 12);
                _arrGpsData[i].iDate_Month = (uint)BitConverter.ToInt32(_bTmp, 16);
                _arrGpsData[i].iDate_Day = (uint)BitConverter.ToInt32(_bTmp, 20);
                _arrGpsData[i].bNSId = (char)_bTmp[25];
                _arrGpsData[i].bEWId = (char)_bTmp[26];
                _arrGpsData[i].fLatitude = iLat / 10000000.0f;
                _arrGpsData[i].fLongitude = iLong / 10000000.0f;
                // Applies the same speed scaling as the integer branch of GetGpsInfo_Mov.
                _arrGpsData[i].fSpeed = (iSpeed / 100.0f) * 3.6f * 0.621372f;
            }
            fs.Close();
        }

        /// <summary>
        /// Caps the count at the fixed table size of 7200, so 9000 becomes 7200. Zero or negative
        /// counts pass through unchanged and make ExtractGpsInfo skip reading.
        /// </summary>
        private static int LimitEntryCount(int iCount)
        {
            return Math.Min(iCount, Math.Min(_arrGpsData.Length, _arrOffsets.Length));
        }

        public GpsDataParser() { }

        /// <summary>
        /// Resets the count before dispatching, so an unknown type or a failed count leaves 0, and
        /// returns the number of records now in the table.
        /// </summary>
        public static int ExtractGpsInfo(String strFullName)
        {
            _eMovieType = CheckMovieType(strFullName);
            _iGpsEntryCount = 0;

            if (_eMovieType == eMovieType.mov)
            {
                if ((_iGpsEntryCount = LimitEntryCount(GetGpsInfoCount_Mov(strFullName))) > 0)
                {
                    GetGpsInfo_Mov(strFullName);
                }
            }
            else if (_eMovieType == eMovieType.mp4)
            {
                if ((_iGpsEntryCount = LimitEntryCount(GetGpsInfoCount_Mp4(strFullName))) > 0)
                {
                    GetGpsInfo_Mp4(strFullName);
                }
            }
            else if (_eMovieType == eMovieType.mov_hybrid)
            {
                // Hybrid mov files share the mp4 "gps " atom counting.
                if ((_iGpsEntryCount = LimitEntryCount(GetGpsInfoCount_Mp4(strFullName))) > 0)
                {
                    GetGpsInfo_MovHybrid(strFullName);
                }
            }
            return _iGpsEntryCount;
        }

        /// <summary>
        /// Treats the argument as a record index and clamps only the upper end: with 120 records, a
        /// request for 500 returns record 119.
        /// </summary>
        public static GPS_INFO GetNextGpsData(int iTimeSec)
        {
            if (iTimeSec >= _iGpsEntryCount)
            {
                iTimeSec = _iGpsEntryCount - 1;
            }
            return _arrGpsData[iTimeSec];
        }
    }
}
