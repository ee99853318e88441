// Stand-in for the game (Assembly-CSharp): the duel disk of the Magnificus board.
using UnityEngine;

namespace DiskCardGame
{
    public class MagnificusDuelDisk : Singleton<MagnificusDuelDisk>
    {
        // No parameters: the plug-in's transpiler tests the receiver on top of the stack.
        public void OnCardPlayed()
        {
            AudioController.Instance.PlaySound3D("dueldisk_card_played", MixerGroup.TableObjectsSFX, transform.position);
        }
    }
}
