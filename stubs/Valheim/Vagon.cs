// Stand-in for the game's Vagon (cart): used by a character it attaches to them and follows at its hitch
// distance; used again it detaches.
using UnityEngine;

public class Vagon : MonoBehaviour, Interactable
{
    public float m_hitchDistance = 2f;
    private GameObject m_attachedObject;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (IsAttached(character)) Detach();
        else AttachTo(character.gameObject);
        return true;
    }

    public bool IsAttached(Character character)
    {
        return m_attachedObject == character.gameObject;
    }

    public void AttachTo(GameObject go)
    {
        if (m_attachedObject) Detach();
        m_attachedObject = go;
    }

    public void Detach()
    {
        m_attachedObject = null;
    }

    private void LateUpdate()
    {
        if (!m_attachedObject) return;
        Vector3 hitch = m_attachedObject.transform.position;
        Vector3 away = transform.position - hitch;
        if (away.magnitude > m_hitchDistance) transform.position = hitch + away.normalized * m_hitchDistance;
    }

    private void OnDestroy()
    {
        if (m_attachedObject) Detach();
    }
}
