/*
 * Moves a point a given distance along a given heading on the WGS-84 ellipsoid, using Vincenty's
 * direct formula. Latitude is first mapped to the reduced latitude on an auxiliary sphere. The
 * series coefficients are then built from the azimuth at the equator. The arc length is iterated
 * until it settles, and the result is mapped back to geodetic latitude and a longitude offset. All
 * angles enter and leave in degrees, and distances are in metres.
 */
namespace ConvertersCS.Geo;

public static class Geodesic
{
    private const double A = 6378137.0;
    private const double F = 1.0 / 298.257223563;
    private const double B = A * (1.0 - F);
    private const double Deg2Rad = System.Math.PI / 180.0;
    private const double Rad2Deg = 180.0 / System.Math.PI;
    /// <summary>
    /// Caps the arc-length iteration if it fails to settle.
    /// </summary>
    private const int MaxIter = 200;

    public static (double lat, double lon) MoveCoordinate(double latDeg, double lonDeg, double distanceMeters, double headingDeg)
    {
        double lat1 = latDeg * Deg2Rad;
        double heading = headingDeg * Deg2Rad;
        double sinHeading = System.Math.Sin(heading);
        double cosHeading = System.Math.Cos(heading);
        // Reduced latitude U1 is held as tan, cos and sin so the later formulas avoid repeated
        // trigonometry.
        double tanU1 = (1.0 - F) * System.Math.Tan(lat1);
        double cosU1 = 1.0 / System.Math.Sqrt(1.0 + tanU1 * tanU1);
        double sinU1 = tanU1 * cosU1;
        // Angular distance on the auxiliary sphere from the equator to the start point along the
        // heading.
        double sigma1 = System.Math.Atan2(tanU1, cosHeading);
        double sinAlpha = cosU1 * sinHeading;
        double cosSqAlpha = 1.0 - sinAlpha * sinAlpha;

        // The squared second eccentricity scaled by cos²α drives Vincenty's A (factor) and B
        // (bCoef) series.
        double uSq = cosSqAlpha * (A * A - B * B) / (B * B);
        double factor = 1.0 + uSq / 16384.0 * (4096.0 + uSq * (-768.0 + uSq * (320.0 - 175.0 * uSq)));
        double bCoef = uSq / 1024.0 * (256.0 + uSq * (-128.0 + uSq * (74.0 - 47.0 * uSq)));

        // The first guess treats the path as a sphere of radius B·factor; each pass adds the
        // correction term to this base.
        double sigma = distanceMeters / (B * factor);
        double sinSigma = 0.0, cosSigma = 0.0, cos2SigmaM = 0.0;
        double term = 0.0;
        int iter = 0;
        do
        {
            cos2SigmaM = System.Math.Cos(2.0 * sigma1 + sigma);
            sinSigma = System.Math.Sin(sigma);
            cosSigma = System.Math.Cos(sigma);
            term = bCoef * sinSigma * (cos2SigmaM + bCoef / 4.0 *
                (cosSigma * (-1.0 + 2.0 * cos2SigmaM * cos2SigmaM) -
                 bCoef / 6.0 * cos2SigmaM * (-3.0 + 4.0 * sinSigma * sinSigma) *
                 (-3.0 + 4.0 * cos2SigmaM * cos2SigmaM)));
            double arcTemp = sigma;
            sigma = distanceMeters / (B * factor) + term;
            // Written as a negated greater-than so that a NaN difference also ends the loop
            // instead of running to MaxIter.
            if (!(System.Math.Abs(sigma - arcTemp) > 1e-12)) break;
            iter++;
        } while (iter < MaxIter);

        double tmpNr = sinU1 * sinSigma - cosU1 * cosSigma * cosHeading;
        double latOut = System.Math.Atan2(
            sinU1 * cosSigma + cosU1 * sinSigma * cosHeading,
            (1.0 - F) * System.Math.Sqrt(sinAlpha * sinAlpha + tmpNr * tmpNr));
        double lambda = System.Math.Atan2(sinSigma * sinHeading, cosU1 * cosSigma - sinU1 * sinSigma * cosHeading);
        // Vincenty's C coefficient, which corrects the spherical longitude difference lambda for
        // flattening.
        double c = F / 16.0 * cosSqAlpha * (4.0 + F * (4.0 - 3.0 * cosSqAlpha));
        double lOut = lambda - (1.0 - c) * F * sinAlpha *
            (sigma + c * sinSigma * (cos2SigmaM + c * cosSigma * (-1.0 + 2.0 * cos2SigmaM * cos2SigmaM)));

        // The offset is added without wrapping, so results can fall outside ±180 degrees.
        double lonOut = lonDeg + lOut * Rad2Deg;
        return (latOut * Rad2Deg, lonOut);
    }
}
