namespace License
{
    /// <summary>
    /// How a feature is shown in the UI; the members of WPF's System.Windows.Visibility, which
    /// Mono does not have.
    /// </summary>
    public enum Visibility
    {
        Visible,
        Hidden,
        Collapsed
    }
}
