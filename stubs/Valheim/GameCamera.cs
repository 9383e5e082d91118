// Stand-in for the game's GameCamera: each frame it places itself behind the local player's eye, looking
// where the player looks.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void LateUpdate()
    {
        if (!Player.m_localPlayer) return;
        GetCameraPosition(out Vector3 position, out Quaternion rotation);
        transform.SetPositionAndRotation(position, rotation);
    }

    private void GetCameraPosition(out Vector3 position, out Quaternion rotation)
    {
        Player player = Player.m_localPlayer;
        rotation = Quaternion.LookRotation(player.GetLookDir());
        position = player.transform.position + GetCameraBaseOffset(player) - rotation * Vector3.forward * m_distance;
    }

    private Vector3 GetCameraBaseOffset(Player player)
    {
        return player.m_eye.position - player.transform.position;
    }
}
