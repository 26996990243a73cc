// Stand-in for the game's console and networking session (RoR2.Console, RoR2.Networking), which no registry
// serves. The host is the server and the only client, so "host" opens the lobby at once: every signed-in
// local user gets a NetworkUser and a PreGameController starts. Other commands are logged and ignored.
using UnityEngine;

namespace RoR2
{
    public class Console : MonoBehaviour
    {
        static Console instance_;
        public static Console instance => Singleton.Get(ref instance_);

        public void SubmitCmd(NetworkUser sender, string cmd)
        {
            string[] words = (cmd ?? "").Trim().Split(' ');
            if (words[0] == "host") Host();
            else Debug.Log("Console: unknown command \"" + cmd + "\"");
        }

        /// <summary>Opens the lobby: a NetworkUser per local user, then the PreGameController.</summary>
        static void Host()
        {
            if (PreGameController.instance || Run.instance) return;
            foreach (var user in LocalUserManager.readOnlyLocalUsersList)
            {
                if (user.currentNetworkUser) continue;
                var nu = new GameObject("NetworkUser").AddComponent<NetworkUser>();
                DontDestroyOnLoad(nu.gameObject);
                nu.localUser = user;
                nu.networkLoadout.SetLoadout(user.userProfile.loadout);
                user.currentNetworkUser = nu;
            }
            new GameObject("PreGameController").AddComponent<PreGameController>();
        }
    }
}

namespace RoR2.Networking { internal static class Namespace { } }
