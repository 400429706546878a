namespace ElvaTor
{
    /// <summary>
    /// Handed to native code as its number, so the values stay 0, 1, 2.
    /// </summary>
    public enum TransformType
    {
        NoTransform = 0,
        RotateClockwise90 = 1,
        RotateAnticlockwise90 = 2
    }
}
