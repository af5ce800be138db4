// Stand-in for the host game's own classes that src/ uses, which no registry serves: the run,
// the generated level, the players' avatars and the helper functions, set up by the host loop.
// Compiled without nullable annotations, as the game is.
#nullable disable
using Photon.Pun;
using System.Collections.Generic;
using UnityEngine;

public sealed class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public int levelsCompleted;
    // Whether this run is played online.
    public bool multiplayer;

    private void Awake() => instance = this;
}

public sealed class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;

    private void Awake() => Instance = this;
}

public sealed class PlayerAvatar : MonoBehaviour
{
    internal static readonly List<PlayerAvatar> All = new();
    public bool isDisabled;

    private void Awake() => All.Add(this);

    private void OnDestroy() => All.Remove(this);
}

public static class SemiFunc
{
    // The run is in a level while a level exists.
    public static bool RunIsLevel() => RunManager.instance && LevelGenerator.Instance;

    public static bool IsMultiplayer() => RunManager.instance && RunManager.instance.multiplayer;

    public static List<PlayerAvatar> PlayerGetList() => PlayerAvatar.All;

    public static PlayerAvatar PlayerGetLocal()
    {
        if (!IsMultiplayer())
            return PlayerAvatar.All.Count > 0 ? PlayerAvatar.All[0] : null;
        return PlayerAvatar.All.Find(player => player.GetComponent<PhotonView>() is { } view && view.Owner == PhotonNetwork.LocalPlayer);
    }

    public static int LayerMaskGetVisionObstruct() => -1;
}
