/*
 * Converts between longitude/latitude in degrees and easting/northing in one transverse Mercator
 * zone and hemisphere. The constructor fixes the central meridian and false northing, and
 * precomputes five-term coefficient series from the third flattening: alpha for Forward, beta and
 * delta for Inverse. Forward maps latitude to conformal latitude, forms spherical transverse
 * Mercator coordinates and adds the alpha series. Inverse removes the beta series and turns
 * conformal latitude back into geodetic latitude with delta, without iteration. FromLatLon picks
 * the zone and hemisphere for a point.
 */
using System;

namespace ConvertersCS.Geo;

using Math = System.Math;

/// <summary>
/// Transverse Mercator (UTM) — Karney-style series.
/// </summary>
public sealed class Utm
{
    private const double A = 6_378_137.0;
    private const double F = 1.0 / 298.257223563;
    private const double K0 = 0.9996;
    private const double FalseEasting = 500_000.0;
    private const double Deg2Rad = Math.PI / 180.0;
    private const double Rad2Deg = 180.0 / Math.PI;
    private readonly int _zone;
    private readonly bool _north;
    public int Zone => _zone;
    public bool IsNorthern => _north;

    private readonly double _lon0;
    private readonly double _falseNorthing;
    private readonly double _bigA;
    private readonly double _n;
    /// <summary>
    /// Only indices 1 to 5 are filled and read, and term j uses the angle 2j.
    /// </summary>
    private readonly double[] _alpha = new double[7];
    private readonly double[] _beta = new double[7];
    private readonly double[] _delta = new double[7];

    public Utm(int zone, bool north)
    {
        _zone = zone;
        _north = north;
        // Central meridian in radians: zone 1 gives -177° and zone 33 gives 15°.
        _lon0 = (((zone - 1) * 6) - 180 + 3) * Deg2Rad;
        // Southern zones add 10,000,000 m so that northings stay positive.
        _falseNorthing = north ? 0.0 : 10_000_000.0;
        // ratioAB is the third flattening n = F / (2 - F); each coefficient below is a polynomial
        // in it.
        double ratioAB = F / (2.0 - F);
        _n = ratioAB;
        double n2 = ratioAB * ratioAB, n3 = n2 * ratioAB, n4 = n3 * ratioAB, n5 = n4 * ratioAB, n6 = n5 * ratioAB;
        // _bigA is the rectifying radius, which, together with K0, turns the series values into
        // metres.
        _bigA = A / (1.0 + ratioAB) * (1.0 + n2 / 4.0 + n4 / 64.0 + n6 / 256.0);
        _alpha[1] = 0.5 * ratioAB - (2.0 / 3.0) * n2 + (5.0 / 16.0) * n3 + (41.0 / 180.0) * n4 - (127.0 / 288.0) * n5;
        _alpha[2] = (13.0 / 48.0) * n2 - (3.0 / 5.0) * n3 + (557.0 / 1440.0) * n4 + (281.0 / 630.0) * n5;
        _alpha[3] = (61.0 / 240.0) * n3 - (103.0 / 140.0) * n4 + (15061.0 / 26880.0) * n5;
        _alpha[4] = (49561.0 / 161280.0) * n4 - (179.0 / 168.0) * n5;
        _alpha[5] = (34729.0 / 80640.0) * n5;
        _beta[1] = 0.5 * ratioAB - (2.0 / 3.0) * n2 + (37.0 / 96.0) * n3 - (1.0 / 360.0) * n4 - (81.0 / 512.0) * n5;
        _beta[2] = (1.0 / 48.0) * n2 + (1.0 / 15.0) * n3 - (437.0 / 1440.0) * n4 + (46.0 / 105.0) * n5;
        _beta[3] = (17.0 / 480.0) * n3 - (37.0 / 840.0) * n4 - (209.0 / 4480.0) * n5;
        _beta[4] = (4397.0 / 161280.0) * n4 - (11.0 / 504.0) * n5;
        _beta[5] = (4583.0 / 161280.0) * n5;
        _delta[1] = 2.0 * ratioAB - (2.0 / 3.0) * n2 - 2.0 * n3 + (116.0 / 45.0) * n4 + (26.0 / 45.0) * n5;
        _delta[2] = (7.0 / 3.0) * n2 - (8.0 / 5.0) * n3 - (227.0 / 45.0) * n4 + (2704.0 / 315.0) * n5;
        _delta[3] = (56.0 / 15.0) * n3 - (136.0 / 35.0) * n4 - (1262.0 / 105.0) * n5;
        _delta[4] = (4279.0 / 630.0) * n4 - (332.0 / 35.0) * n5;
        _delta[5] = (4174.0 / 315.0) * n5;
    }

    public static Utm FromLatLon(double latDeg, double lonDeg)
    {
        // The bands are 6° wide and start at -180°. Longitude 15.5 gives 195.5 / 6, which
        // truncates to 32, so zone 33. Latitude 0 counts as northern.
        int zone = (int)((lonDeg + 180.0) / 6.0) + 1;
        bool north = latDeg >= 0.0;
        return new Utm(zone, north);
    }

    /// <summary>
    /// Longitude comes first; the result is easting x and northing y in metres.
    /// </summary>
    public (double x, double y) Forward(double lonDeg, double latDeg)
    {
        double phi = latDeg * Deg2Rad;
        double lam = (lonDeg * Deg2Rad) - _lon0;
        double sinLam = Math.Sin(lam);
        double e = Math.Sqrt(0.0066943799901413165);
        // t is the tangent of the conformal latitude.
        double t = Math.Sinh(Atanh(Math.Sin(phi)) - e * Atanh(e * Math.Sin(phi)));
        // These are the spherical transverse Mercator coordinates measured from the central
        // meridian, before the alpha correction.
        double xiPrime = Math.Atan2(t, Math.Cos(lam));
        double etaPrime = Asinh(sinLam / Math.Sqrt(t * t + Math.Cos(lam) * Math.Cos(lam)));
        double xp = xiPrime, yp = etaPrime;
        for (int j = 1; j <= 5; j++)
        {
            xp += _alpha[j] * Math.Sin(2 * j * xiPrime) * Math.Cosh(2 * j * etaPrime);
            yp += _alpha[j] * Math.Cos(2 * j * xiPrime) * Math.Sinh(2 * j * etaPrime);
        }
        // The 500,000 m offset keeps points west of the central meridian positive.
        double x = FalseEasting + K0 * _bigA * yp;
        double y = _falseNorthing + K0 * _bigA * xp;
        return (x, y);
    }

    public (double lonDeg, double latDeg) Inverse(double x, double y)
    {
        // Removes the offsets and scale to recover the series coordinates, which the beta terms
        // then reduce.
        double xp = (y - _falseNorthing) / (K0 * _bigA);
        double yp = (x - FalseEasting) / (K0 * _bigA);
        double xpp = xp, ypp = yp;
        for (int j = 1; j <= 5; j++)
        {
            xpp -= _beta[j] * Math.Sin(2 * j * xp) * Math.Cosh(2 * j * yp);
            ypp -= _beta[j] * Math.Cos(2 * j * xp) * Math.Sinh(2 * j * yp);
        }
        // chi is the conformal latitude; the delta series converts it directly to geodetic
        // latitude.
        double chi = Math.Asin(Math.Sin(xpp) / Math.Cosh(ypp));
        double phi = chi;
        for (int j = 1; j <= 5; j++)
            phi += _delta[j] * Math.Sin(2 * j * chi);
        // The angle is measured from the central meridian, so _lon0 is added back.
        double lonDeg = (Math.Atan2(Math.Sinh(ypp), Math.Cos(xpp)) + _lon0) * Rad2Deg;
        double latDeg = phi * Rad2Deg;
        return (lonDeg, latDeg);
    }

    /// <summary>
    /// Needs -1 &lt; v &lt; 1; at a pole sin(phi) is 1 and the denominator becomes zero.
    /// </summary>
    private static double Atanh(double v) => 0.5 * Math.Log((1.0 + v) / (1.0 - v));

    private static double Asinh(double v) => Math.Log(v + Math.Sqrt(v * v + 1.0));
}
