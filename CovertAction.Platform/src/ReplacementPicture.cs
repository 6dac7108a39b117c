namespace CovertAction.Platform
{
    /// <summary>
    /// A replacement picture: its size and its pixels.
    /// </summary>
    public readonly record struct ReplacementPicture(int Width, int Height, byte[] Pixels);
}
