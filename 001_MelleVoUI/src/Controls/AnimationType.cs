/*
 * Declares a three-member enumeration naming kinds of animation, and nothing else.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace MelleVo.UI.Controls
{
    public enum AnimationType
    {
        Particles,
        ShardCollapse,
        TorusSpin
    }
}
