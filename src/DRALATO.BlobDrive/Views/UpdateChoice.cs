namespace DRALATO.BlobDrive.Views;

/// <summary>The user's answer to an update prompt.</summary>
internal enum UpdateChoice
{
    /// <summary>
    /// Zero is the enum default, so an unset choice means Later.
    /// </summary>
    Later = 0,
    UpdateNow = 1,
    SkipVersion = 2,
}
