// Stand-in for the game's own classes, not the game: the fields the plug-in reads and writes,
// and original methods that do only the little the game would.
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class AnnouncementsDesk : MonoBehaviour
{
    private string[] voicesNames = { "EN_Voice", "FR_Voice", "ES_Voice" };
    private string[] languageNames = { "English", "Français", "Español" };
    private string[] localizationNames = { "EN", "FR", "ES" };
    private GameObject[] instantiatedUSGsOBJs = new GameObject[3];
    private int currentLanguageIndex;
    private bool announcementIsPlaying;
    public TMP_Text currentLanguageField;
    public AudioClip[] announcementBellAudios;
    public float announcementBellVolume = 0.5f;
    public string[] announcementContentArray = new string[0];
    public int[] announcementLanguageArray = new int[0];

    public void OnStartClient() { }

    private void CreateUIAnnouncements() { }

    // Makes a voice object for each language, then shows the chosen language.
    private void OnEnableClearAndGenerateData()
    {
        for (int i = 0; i < voicesNames.Length; i++)
            if (instantiatedUSGsOBJs[i] == null) instantiatedUSGsOBJs[i] = new GameObject("USG " + voicesNames[i]);
        if (currentLanguageField != null) currentLanguageField.text = languageNames[currentLanguageIndex];
    }

    public IEnumerator PlayAnnouncement(int languageIndex, string content)
    {
        announcementIsPlaying = true;
        yield return null;
        ClearData();
    }

    public void UserCode_RpcUpdateDataOnClient__Int32__Single__Int32__String(int index, float duration, int languageIndex, string content)
    {
        if (announcementContentArray.Length <= index)
        {
            System.Array.Resize(ref announcementContentArray, index + 1);
            System.Array.Resize(ref announcementLanguageArray, index + 1);
        }
        announcementContentArray[index] = content;
        announcementLanguageArray[index] = languageIndex;
    }

    private void ClearData() { announcementIsPlaying = false; }
}

public class NetworkSpawner : MonoBehaviour
{
    public GameObject containerPrefabOBJ;
    public GameObject containerParentOBJ;
    public GameObject[] lettersPrefabsArray = new GameObject[0];
    public Color SuperMarketColor = Color.white;
    public List<GameObject> speakersList = new List<GameObject>();
    private GameObject currentTextContainerOBJ;

    // Builds the sign from a copy of the letter prefab named after each character.
    public void UpdateSupermarketName(string name)
    {
        if (currentTextContainerOBJ != null) Destroy(currentTextContainerOBJ);
        currentTextContainerOBJ = Instantiate(containerPrefabOBJ, containerParentOBJ.transform);
        foreach (char c in name.ToUpperInvariant())
            foreach (GameObject prefab in lettersPrefabsArray)
                if (prefab.name == c.ToString()) Instantiate(prefab, currentTextContainerOBJ.transform);
    }

    public void TurnSupermarketLettersEmission(bool turnOn) { }

    public void UpdateSuperMarketColor(Color color) { SuperMarketColor = color; }
}

public class GameData : MonoBehaviour
{
    public static GameData Instance;
    public float timeOfDay = 8f;
    private void Awake() { Instance = this; }
}

public class ChatController : MonoBehaviour
{
    public TMP_InputField ChatInputField;
    public TMP_Text ChatDisplayOutput;

    public void AddToChatOutput(string newText)
    {
        ChatDisplayOutput.text = ChatDisplayOutput.text.Length == 0 ? newText : ChatDisplayOutput.text + "\n" + newText;
    }
}

public class LocalizationManager : MonoBehaviour
{
    public static LocalizationManager instance;
    private static readonly Dictionary<string, string> English = new Dictionary<string, string>
    {
        { "menu_play", "Play" }, { "menu_settings", "Settings" }, { "menu_language", "Language" }
    };
    private void Awake() { instance = this; }
    public string GetLocalizationString(string key) { return English.TryGetValue(key, out string text) ? text : key; }
}

public class SetLocalizationString : MonoBehaviour
{
    private string localizationKey;
}
