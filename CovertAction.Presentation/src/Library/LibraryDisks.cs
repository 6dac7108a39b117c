using CovertAction.Platform;

namespace CovertAction.Presentation.Library;

/// <summary>
/// the drive readiness predicate that verifies a floppy drive before it is
/// used. drives above the last floppy drive report ready at once.
/// </summary>
public static class LibraryDisks
{
    private const int LastFloppyDrive = 1;
    private const int Tries = 3;

    /// <summary>
    /// the predicate that tests whether a given drive is ready by drive
    /// index. drive indices greater than one report ready without hardware,
    /// and a floppy drive retries its verification a few times.
    /// </summary>
    /// <param name="files">the file catalog system.</param>
    /// <param name="drive">the drive index.</param>
    /// <returns>whether the drive is ready.</returns>
    public static bool DriveReady(IFiles files, int drive)
    {
        // indices above the last floppy drive are treated as ready.
        if (drive > LastFloppyDrive)
        {
            return true;
        }

        // verify the floppy drive, retrying a few times.
        for (int attempt = 0; attempt < Tries; attempt++)
        {
            // a zero result means ready and any nonzero value is a failed try. negative drive
            // indices also reach this check.
            if (files.VerifyDisk(drive) == 0)
            {
                return true;
            }

            // the reset follows every failure, including the third, so the disk system is reset
            // before false is returned.
            files.ResetDisks();
        }

        return false;
    }
}
