// Stand-in for the game (Assembly-CSharp): the table camera's views and their lock.
namespace DiskCardGame
{
    public enum View { Default, Board }

    public enum ViewLockState { Unlocked, Locked }

    // The player's control over the view; a locked view does not follow the player's input.
    public class ViewController
    {
        public ViewLockState LockState { get; set; }
    }

    public class ViewManager : Singleton<ViewManager>
    {
        public ViewController Controller { get; } = new ViewController();

        public View CurrentView { get; private set; }

        public void SwitchToView(View view, bool immediate = false, bool lockAfterSwitch = false)
        {
            CurrentView = view;
            if (lockAfterSwitch)
                Controller.LockState = ViewLockState.Locked;
        }
    }
}
