// Stand-in of the game's third-person camera for the ChurchGlass mod: behind the player's eye, pulled in front of obstacles.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Sits on the main camera. Each LateUpdate it is placed m_distance behind the local player's eye,
/// looking along the eye; anything on m_blockCameraMask along the way back pulls it in front of
/// that obstacle.
/// </summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_distance = 4f;
    public float m_maxDistance = 6f;
    /// <summary>Room kept between the camera and an obstacle it is pulled in front of.</summary>
    public float m_blockMargin = 0.2f;
    public LayerMask m_blockCameraMask;

    [NonSerialized]
    public Camera m_camera;

    private void Awake()
    {
        instance = this;
        m_camera = GetComponent<Camera>();
        m_blockCameraMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void LateUpdate()
    {
        UpdateCamera(Time.unscaledDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.m_eye == null)
        {
            return;
        }
        Transform eye = player.m_eye;
        Vector3 back = -eye.forward;
        float distance = Mathf.Clamp(m_distance, 0f, m_maxDistance);
        if (distance > 0f && Physics.Raycast(eye.position, back, out RaycastHit hit, distance + m_blockMargin, m_blockCameraMask.value))
        {
            distance = Mathf.Clamp(hit.distance - m_blockMargin, 0f, distance);
        }
        transform.SetPositionAndRotation(eye.position + back * distance, eye.rotation);
    }

    /// <summary>How far the camera is from the local player's eye.</summary>
    public float GetCameraDistance()
    {
        Player player = Player.m_localPlayer;
        return player != null && player.m_eye != null ? Vector3.Distance(transform.position, player.m_eye.position) : 0f;
    }
}
