namespace CovertAction.Platform;

/// <summary>
/// The export's picture replacements, by the requested picture name: the game's read substitutes one
/// on name and the exact requested width and height. Empty where none were shipped.
/// </summary>
public interface IPictureReplacements
{
    // By the picture's name and its exact width and height.
    ReplacementPicture? Find(string name, int width, int height);
}
