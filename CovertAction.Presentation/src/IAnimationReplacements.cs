/*
 * Looks up a replacement PanFile for a named file, given its own one; the result may be null.
 */
using CovertAction.Content;

namespace CovertAction.Presentation;

public interface IAnimationReplacements {
    PanFile? Find(string fileName, PanFile own);
} //IAnimationReplacements
