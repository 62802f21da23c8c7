namespace ConvertersCS.Geo;

public static class Geodesic
{
    private const double A = 6378137.0;
    private const double F = 1.0 / 298.257223563;
    private const double B = A * (1.0 - F);
    private const double Deg2Rad = System.Math.PI / 180.0;
    private const double Rad2Deg = 180.0 / System.Math.PI;
    private const int MaxIter = 200;

    public static (double lat, double lon) MoveCoordinate(double latDeg, double lonDeg, double distanceMeters, double headingDeg)
    {
        double lat1 = latDeg * Deg2Rad;
        double heading = headingDeg * Deg2Rad;
        double sinHeading = System.Math.Sin(heading);
        double cosHeading = System.Math.Cos(heading);
        double bearingTan = (1.0 - F) * System.Math.Tan(lat1);
        double cosBearing = 1.0 / System.Math.Sqrt(1.0 + bearingTan * bearingTan);
        double sinBearing = bearingTan * cosBearing;
        double bearingArc = System.Math.Atan2(bearingTan, cosHeading);
        double sinAlpha = cosBearing * sinHeading;
        double cosTan2Theta = 1.0 - sinAlpha * sinAlpha;

        double cos2 = cosTan2Theta * (A * A - B * B) / (B * B);
        double factor = 1.0 + cos2 / 16384.0 * (4096.0 + cos2 * (-768.0 + cos2 * (320.0 - 175.0 * cos2)));
        double cos2correct = cos2 / 1024.0 * (256.0 + cos2 * (-128.0 + cos2 * (74.0 - 47.0 * cos2)));

        double arcUpper = distanceMeters / (B * factor);
        double sinUp = 0.0, cosUp = 0.0, cosTan2ThetaUp = 0.0;
        double term = 0.0;
        int iter = 0;
        do
        {
            cosTan2ThetaUp = System.Math.Cos(2.0 * bearingArc + arcUpper);
            sinUp = System.Math.Sin(arcUpper);
            cosUp = System.Math.Cos(arcUpper);
            term = cos2correct * sinUp * (cosTan2ThetaUp + cos2correct / 4.0 *
                (cosUp * (-1.0 + 2.0 * cosTan2ThetaUp * cosTan2ThetaUp) -
                 cos2correct / 6.0 * cosTan2ThetaUp * (-3.0 + 4.0 * sinUp * sinUp) *
                 (-3.0 + 4.0 * cosTan2ThetaUp * cosTan2ThetaUp)));
            double arcTemp = arcUpper;
            arcUpper = distanceMeters / (B * factor) + term;
            if (!(System.Math.Abs(arcUpper - arcTemp) > 1e-12)) break;
            iter++;
        } while (iter < MaxIter);

        double tmpNr = sinBearing * sinUp - cosBearing * cosUp * cosHeading;
        double latOut = System.Math.Atan2(
            sinBearing * cosUp + cosBearing * sinUp * cosHeading,
            (1.0 - F) * System.Math.Sqrt(sinAlpha * sinAlpha + tmpNr * tmpNr));
        double lambdaNr = System.Math.Atan2(sinUp * sinHeading, cosBearing * cosUp - sinBearing * sinUp * cosHeading);
        double c = F / 16.0 * cosTan2Theta * (4.0 + F * (4.0 - 3.0 * cosTan2Theta));
        double lOut = lambdaNr - (1.0 - c) * F * sinAlpha *
            (arcUpper + c * sinUp * (cosTan2ThetaUp + c * cosUp * (-1.0 + 2.0 * cosTan2ThetaUp * cosTan2ThetaUp)));

        double lonOut = lonDeg + lOut * Rad2Deg;
        return (latOut * Rad2Deg, lonOut);
    }
}
