namespace CalroZo
{
    /// <summary>
    /// Implicit values 0 to 8 follow declaration order.
    /// </summary>
    public enum BtnKind
    {
        Primary,
        Secondary,
        Ghost,
        Danger,
        DangerGhost,
        Glass,
        Dark,
        Soft,
        Link
    }
}
