/*
 * Bends a branch away from a cursor that comes within Radius of it. The branch is modelled as a
 * shallow quadratic curve from its root. Contact finds the nearest point on that curve with two
 * Newton steps and returns a smoothed proximity along with the cursor's signed offset on the
 * normal. Touches tests that proximity, and Sample turns it into a displacement along the normal,
 * using a side the caller keeps in a ref between calls.
 */
namespace DesktopFir;

internal static class BranchCursorRepulsion
{
    /// <summary>
    /// Measured in the same units as the cursor and root coordinates.
    /// </summary>
    internal const double Radius = 0.1;

    /// <summary>
    /// plane is clamped to the range 0 to 2, giving 0.45, 0.725 or 1.0.
    /// </summary>
    internal static double DepthGain(int plane)
    {
        return 0.45 + 0.275 * System.Math.Max(0, System.Math.Min(2, plane));
    }

    /// <summary>
    /// Smoothstep on a clamped input. Example: 0.25 gives 0.15625 and 0.5 gives 0.5.
    /// </summary>
    private static double Smooth(double value)
    {
        value = System.Math.Max(0.0, System.Math.Min(1.0, value));
        return value * value * (3.0 - 2.0 * value);
    }

    private static double Contact(
        System.Windows.Point cursor, System.Windows.Point root,
        System.Windows.Vector axis, System.Windows.Vector normal,
        double length, double curve, out double across)
    {
        across = 0.0;
        if (length <= 0.0) return 0.0;
        // Closest point on the shallow quadratic spine root+axis*t+normal*4*curve*t*(1-t).
        double along = System.Math.Max(0.0, System.Math.Min(1.12,
            (cursor - root) * axis / length));
        // Newton steps on the squared distance. The denominator is its second derivative: the
        // tangent length squared plus delta times the curve's constant second derivative, -8 *
        // curve * normal. along may run to 1.12, slightly past the tip.
        for (int iteration = 0; iteration < 2; iteration++)
        {
            var delta0 = root + axis * (length * along)
                + normal * (curve * 4.0 * along * (1.0 - along)) - cursor;
            var tangent = axis * length + normal * (curve * 4.0 * (1.0 - 2.0 * along));
            double denominator = tangent.LengthSquared
                - 8.0 * curve * (delta0 * normal);
            // A non-positive value means the step would not move toward a minimum, so the estimate
            // so far is kept.
            if (denominator <= 1e-8) break;
            along = System.Math.Max(0.0, System.Math.Min(1.12,
                along - delta0 * tangent / denominator));
        }
        var delta = root + axis * (length * along)
            + normal * (curve * 4.0 * along * (1.0 - along)) - cursor;
        double squared = delta.LengthSquared;
        if (!Scene.IsFinite(squared) || squared >= Radius * Radius) return 0.0;
        across = delta * normal;
        // Proximity falls to 0 at Radius. The second factor is 0 for along <= 0.12 and full from
        // 0.54, so contact near the root has no effect; along = 0.33 gives 0.5.
        return Smooth(1.0 - System.Math.Sqrt(squared) / Radius)
            * Smooth((along - 0.12) / 0.42);
    }

    /// <summary>Whether the cursor currently touches the spine.</summary>
    internal static bool Touches(
        System.Windows.Point cursor, System.Windows.Point root,
        System.Windows.Vector axis, System.Windows.Vector normal,
        double length, double curve)
    {
        double across;
        return Contact(cursor, root, axis, normal, length, curve, out across) > 1e-6;
    }

    /// <summary>Displacement that bends the spine away from the cursor.
    /// The first touch picks a side which persists while the contact lasts.</summary>
    internal static System.Windows.Vector Sample(
        System.Windows.Point cursor, System.Windows.Point root, System.Windows.Vector axis,
        System.Windows.Vector normal, double length, double curve, ref double side)
    {
        double across;
        double proximity = Contact(
            cursor, root, axis, normal, length, curve, out across);
        // Losing contact resets side, so the next touch picks a new one.
        if (proximity <= 1e-8) { side = 0.0; return default; }
        if (side == 0.0) side = across < 0.0 ? -1.0 : 1.0;
        // Within 0.05 of the curve, a bias of up to 0.028 toward the stored side keeps a cursor
        // crossing the curve from flipping the push at once. Example: across = 0 gives pressure =
        // side * 0.028.
        double bias = Smooth(System.Math.Abs(across) / 0.05);
        double pressure = across + side * Radius * 0.28 * (1.0 - bias);
        const double softness = Radius * 0.2;
        // A soft sign with a saturation width of 0.02. Example: pressure 0.028 gives about 0.81.
        double pressureResponse = pressure / System.Math.Sqrt(
            pressure * pressure + softness * softness);
        // The displacement's magnitude stays below 0.45.
        return normal * (0.45 * proximity * pressureResponse);
    }

}
