using System;
using System.Drawing;

namespace PririTix.Utilities
{
    public static class Helpers
    {
        // maps value linearly from the range inMin..inMax onto outMin..outMax
        public static float map(float value, float inMin, float inMax, float outMin, float outMax)
        {
            return (value - inMin) * (outMax - outMin) / (inMax - inMin) + outMin;
        }

        // turns point about center by angle degrees (clockwise on screen, where y grows downwards)
        public static Point RotatePoint(Point point, Point center, float angle)
        {
            double radians = angle * Math.PI / 180.0;
            double cos = Math.Cos(radians);
            double sin = Math.Sin(radians);
            int dx = point.X - center.X;
            int dy = point.Y - center.Y;
            return new Point((int)Math.Round(center.X + dx * cos - dy * sin), (int)Math.Round(center.Y + dx * sin + dy * cos));
        }

        // great-circle (haversine) distance in metres between two positions given in degrees
        public static double GetDistance(PLLA a, PLLA b)
        {
            const double EarthRadius = 6371000.0;
            double dLat = (b.Lat - a.Lat) * Math.PI / 180.0;
            double dLng = (b.Lng - a.Lng) * Math.PI / 180.0;
            double h = Math.Pow(Math.Sin(dLat / 2), 2) +
                       Math.Cos(a.Lat * Math.PI / 180.0) * Math.Cos(b.Lat * Math.PI / 180.0) * Math.Pow(Math.Sin(dLng / 2), 2);
            return 2 * EarthRadius * Math.Asin(Math.Sqrt(h));
        }
    }
}
