// Stand-in for the GMap.NET WPF map control, which no package registry here serves. It holds
// only the members that MainWindow calls and keeps what it is given: no tile server is asked,
// no map tiles are drawn, and the markers and routes are kept but not shown.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GMap.NET.MapProviders;

namespace GMap.NET
{
    public struct PointLatLng
    {
        public PointLatLng(double lat, double lng)
        {
            Lat = lat;
            Lng = lng;
        }

        public double Lat { get; }
        public double Lng { get; }
    }

    public enum AccessMode
    {
        ServerOnly,
    }

    public class GMaps
    {
        public static readonly GMaps Instance = new GMaps();

        public AccessMode Mode { get; set; }
    }
}

namespace GMap.NET.MapProviders
{
    public class GoogleMapProvider
    {
        public static readonly GoogleMapProvider Instance = new GoogleMapProvider();
    }
}

namespace GMap.NET.WindowsPresentation
{
    public class GMapControl : Control
    {
        public GoogleMapProvider MapProvider { get; set; }
        public PointLatLng Position { get; set; }
        public MouseButton DragButton { get; set; }
        public int MinZoom { get; set; }
        public int MaxZoom { get; set; }
        public double Zoom { get; set; }
        public bool ShowCenter { get; set; }
        public ObservableCollection<GMapMarker> Markers { get; } = new ObservableCollection<GMapMarker>();
    }

    public class GMapMarker
    {
        public GMapMarker(PointLatLng position)
        {
            Position = position;
        }

        public PointLatLng Position { get; }
        public UIElement Shape { get; set; }
    }

    public class GMapRoute : GMapMarker
    {
        public GMapRoute(IEnumerable<PointLatLng> points) : base(points.FirstOrDefault())
        {
            Points = new List<PointLatLng>(points);
        }

        public List<PointLatLng> Points { get; }
    }
}
