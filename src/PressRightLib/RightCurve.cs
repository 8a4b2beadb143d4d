namespace PressRightLib
{
    /// <summary>
    /// Curve file tags (the low six bits of a curve file's first byte).
    /// </summary>
    public static class RightCurve
    {
        public const int TAG_ELECTRIC_PRESS = 7;
        public const int TAG_ELECTRIC_PRESS_LONG_PHASE = 9;
        public const int TAG_QUALITY_CONTROL_2 = 11;
        public const int TAG_QUALITY_CONTROL_2_PHASE_MASK = 12;
    }
}
