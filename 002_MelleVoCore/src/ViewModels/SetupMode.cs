/*
 * Fourteen setup modes, numbered 0 to 13 by position.
 */
namespace MelleVo.Core.ViewModels
{
    public enum SetupMode
    {
        Welcome,
        CreatePassword,
        Generating,
        ShowMnemonic,
        VerifyMnemonic,
        RestoreInput,
        RestorePassword,
        ImportKey,
        Complete,
        Loading,
        Creating,
        Restore,
        RestoreAndOverwrite,
        /// <summary>
        /// New members added after this one leave every existing value unchanged.
        /// </summary>
        ImportControlFileManual
    }
}
