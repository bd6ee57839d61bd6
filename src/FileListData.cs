/*
 * A plain row holding a file's name, date and size as display strings.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ValnoRia {
    public class FileListData
    {
        public String strFileName { get; set; }
        public String strDate { get; set; }
        public String strSize { get; set; }
    }
}
