// Stand-in for CodeRebirth's Ship Upgrade Unlocker (CodeRebirth.src.Content.Items.ShipUnlocker) and
// its snail cat (CodeRebirth.src.Content.Enemies.SnailCatAI), as DraneNex patches them by name. The
// unlocker rolls flat over every unlockable not yet owned; the snail cat's sync converts its owner
// reference with DawnLib's conversion, which throws for a cat held by nobody.
using System.Collections;
using System.Linq;
using System.Runtime.CompilerServices;
using Dawn.Utils;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Video;

namespace CodeRebirth.src.Content.Items
{
    public class ShipUnlocker : GrabbableObject
    {
        public bool usedOnce;
        public AudioSource audioPlayer;
        public VideoPlayer videoPlayer;

        /// <summary>Unlocks one unlockable the crew does not own yet, any of them alike, then plays the jingle and despawns.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);
            if (usedOnce) return;
            usedOnce = true;
            var list = StartOfRound.Instance.unlockablesList.unlockables;
            var open = Enumerable.Range(0, list.Count).Where(i => !list[i].hasBeenUnlockedByPlayer && !list[i].alreadyUnlocked).ToList();
            if (open.Count > 0) StartOfRound.Instance.BuyShipUnlockableServerRpc(open[Random.Range(0, open.Count)], FindObjectOfType<Terminal>().groupCredits);
            PlaySoundClientRpc();
            StartCoroutine(WaitForEndOfFrame());
        }

        /// <summary>The jingle and the tablet's video, on every client.</summary>
        public void PlaySoundClientRpc()
        {
            audioPlayer.Play();
            videoPlayer.gameObject.SetActive(true);
            videoPlayer.Play();
        }

        public IEnumerator WaitForEndOfFrame()
        {
            yield return new UnityEngine.WaitForEndOfFrame();
            NetworkObject.Despawn();
        }
    }
}

namespace CodeRebirth.src.Content.Enemies
{
    public class SnailCatAI : EnemyAI
    {
        public string catName = "";
        public Color catColor;

        /// <summary>Gives a new cat its colour, name and size, then hands it to the player holding it, if any.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SyncNewSnailCatClientRpc(Vector3 color, string name, float scale, PlayerControllerReference playerHolding)
        {
            catColor = new Color(color.x, color.y, color.z);
            catName = name;
            transform.localScale = Vector3.one * scale;
            PlayerControllerB player = playerHolding;
            if (player == null) return;
            transform.SetParent(player.transform, false);
            player.isHoldingObject = true;
        }
    }
}
