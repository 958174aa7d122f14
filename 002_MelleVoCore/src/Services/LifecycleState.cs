/*
 * Seven stages valued 0 to 6, usable only inside this assembly.
 */
namespace MelleVo.Core.Services
{
    internal enum LifecycleState
    {
        Stage0,
        Stage1,
        Stage2,
        Stage3,
        Stage4,
        Stage5,
        Stage6
    }
}
