// Stand-in for the game's MessageHud: shows a message to the local player; the last one is kept.
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        Center = 2
    }

    public static MessageHud instance;
    public string m_lastMessage = "";

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(string text)
    {
        m_lastMessage = text;
    }
}
