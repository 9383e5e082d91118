// Stand-in for the game's FejdStartup (the start menu): its character screen shows a preview model of the
// selected character.
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
    public GameObject m_playerPrefab;
    public GameObject m_characterSelectScreen;
    private GameObject m_playerInstance;

    private void Awake()
    {
        m_playerPrefab = GamePrefabs.CreatePlayerModel();
        m_characterSelectScreen = new GameObject("CharacterSelection");
        m_characterSelectScreen.transform.SetParent(transform, false);
    }

    // Replaces the preview with a new model of the player, standing at this object's place.
    public void SetupCharacterPreview()
    {
        if (m_playerInstance) Destroy(m_playerInstance);
        m_characterSelectScreen.SetActive(true);
        m_playerInstance = Instantiate(m_playerPrefab, transform.position, transform.rotation);
        m_playerInstance.name = "PlayerPreview";
    }
}
