// Stand-in for Unity's Standard Assets (UnityStandardAssets.Characters.FirstPerson): MouseLook, as the game ships it,
// with its static pause switch (while set, the mouse does not turn the view).
namespace UnityStandardAssets.Characters.FirstPerson
{
    public class MouseLook
    {
        public static bool paused;
    }
}
