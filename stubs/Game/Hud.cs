// Stand-in for the game's HUD: Hud (the selected piece's info panel and the build menu), KeyHints (the
// build key hints), MessageHud (printed messages) and UITooltip. The UI is a plain hierarchy of data.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public BuildUi m_buildUi;
    public Piece m_hoveredPiece;
    public GameObject m_buildHud;
    public TextMeshProUGUI m_buildSelection;
    public TextMeshProUGUI m_pieceDescription;
    public Image m_buildIcon;
    public Image m_snappingIcon;
    public GameObject[] m_requirementItems;

    private void Awake() => instance = this;

    // The panel shows the piece hovered in the open menu, else the selected one.
    private void Update()
    {
        Player player = Player.m_localPlayer;
        m_buildHud.SetActive(player != null && player.InPlaceMode());
        if (m_buildHud.activeSelf)
        {
            SetupPieceInfo(IsPieceSelectionVisible() && m_hoveredPiece != null ? m_hoveredPiece : player.GetSelectedPiece());
        }
    }

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_buildUi != null && instance.m_buildUi.gameObject.activeSelf;

    // This game has no radial menu.
    public static bool InRadial() => false;

    /// <summary>
    /// Only prints a line; the game's Hud flashes the stamina bar on screen instead.
    /// </summary>
    public void StaminaBarEmptyFlash() => GameHost.Print("stamina: empty");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPieceInfo(Piece piece)
    {
        Localization words = Localization.instance;
        m_buildSelection.text = piece != null ? words.Localize(piece.m_name) : "";
        m_pieceDescription.text = piece != null ? words.Localize(piece.m_description) : "";
        m_buildIcon.enabled = piece != null;
        m_buildIcon.sprite = piece != null ? piece.m_icon : null;
        int slot = 0;
        for (; piece != null && slot < piece.m_resources.Length && slot < m_requirementItems.Length; slot++)
        {
            Piece.Requirement requirement = piece.m_resources[slot];
            ItemDrop.ItemData item = requirement.m_resItem.m_itemData;
            bool enough = Player.m_localPlayer.m_noPlacementCost || Player.m_localPlayer.GetInventory().CountItems(item.m_shared.m_name) >= requirement.GetAmount(0);
            SetupSlot(m_requirementItems[slot], null, item.m_shared.m_name, requirement.GetAmount(0).ToString(), enough);
        }
        if (piece != null && piece.m_craftingStation != null && slot < m_requirementItems.Length)
        {
            CraftingStation station = piece.m_craftingStation;
            bool inRange = CraftingStation.HaveBuildStationInRange(station.m_name, Player.m_localPlayer.transform.position) != null;
            SetupSlot(m_requirementItems[slot++], station.m_icon, station.m_name, inRange ? "" : words.Localize("$menu_none"), inRange);
        }
        for (; slot < m_requirementItems.Length; slot++)
        {
            m_requirementItems[slot].SetActive(false);
        }
    }

    private static void SetupSlot(GameObject slot, Sprite icon, string name, string amount, bool enough)
    {
        slot.SetActive(true);
        slot.transform.Find("res_icon").GetComponent<Image>().sprite = icon;
        slot.transform.Find("res_name").GetComponent<TMP_Text>().text = Localization.instance.Localize(name);
        TMP_Text text = slot.transform.Find("res_amount").GetComponent<TMP_Text>();
        text.text = amount;
        text.color = enough ? Color.white : Color.red;
        slot.GetComponent<UITooltip>().m_text = name;
    }

    // The HUD canvas: the build panel, the key hints, the messages, the text box and the build menu.
    internal static Hud Create()
    {
        var root = new GameObject("Hud", typeof(RectTransform), typeof(Canvas));
        Hud hud = root.AddComponent<Hud>();
        root.AddComponent<MessageHud>();
        root.AddComponent<TextInput>();
        hud.m_buildHud = Ui("BuildHud", root.transform).gameObject;
        RectTransform panel = Ui("SelectedInfo", hud.m_buildHud.transform);
        RectTransform top = Ui("selected_piece", panel);
        hud.m_buildSelection = Text("name", top, "");
        hud.m_pieceDescription = Text("description", top, "");
        hud.m_buildIcon = Ui("icon", top).gameObject.AddComponent<Image>();
        hud.m_snappingIcon = Ui("snapping", top).gameObject.AddComponent<Image>();
        RectTransform requirements = Ui("requirements", panel);
        hud.m_requirementItems = new GameObject[6];
        for (int i = 0; i < hud.m_requirementItems.Length; i++)
        {
            RectTransform item = Ui("res_bkg (" + i + ")", requirements);
            item.anchoredPosition = new Vector2(66f * i, 0f);
            item.gameObject.AddComponent<UITooltip>();
            Ui("res_icon", item).gameObject.AddComponent<Image>();
            Text("res_name", item, "");
            Text("res_amount", item, "");
            hud.m_requirementItems[i] = item.gameObject;
        }
        KeyHints.Create(root.transform);
        hud.m_buildUi = BuildUi.Create(root.transform);
        return hud;
    }

    internal static RectTransform Ui(string name, Transform parent)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        return rect;
    }

    internal static TextMeshProUGUI Text(string name, Transform parent, string text)
    {
        TextMeshProUGUI label = Ui(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }
}

public class KeyHints : MonoBehaviour
{
    public static KeyHints instance;
    public GameObject m_buildHints;

    private void Awake() => instance = this;

    private void Update() => UpdateHints();

    // The build hints show while placing, outside the menu and text boxes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHints()
    {
        Player player = Player.m_localPlayer;
        m_buildHints.SetActive(player != null && player.InPlaceMode() && !Hud.IsPieceSelectionVisible() && !TextInput.IsVisible());
    }

    // The build hints root with its "Keyboard" row: one item per action, each with a "Text" label.
    internal static void Create(Transform parent)
    {
        RectTransform hints = Hud.Ui("KeyHints", parent);
        KeyHints keyHints = hints.gameObject.AddComponent<KeyHints>();
        keyHints.m_buildHints = Hud.Ui("BuildHints", hints).gameObject;
        RectTransform keyboard = Hud.Ui("Keyboard", keyHints.m_buildHints.transform);
        keyboard.gameObject.AddComponent<HorizontalLayoutGroup>().padding = new RectOffset(10, 10, 4, 4);
        string[] items = { "Place", "Remove", "BuildMenu", "rotate", "AltPlace", "Snap", "Copy" };
        foreach (string item in items)
        {
            RectTransform hint = Hud.Ui(item, keyboard);
            if (item == "Copy")
            {
                Hud.Text("Text", Hud.Ui("key_bkg", hint), Localization.instance.Localize("$KEY_AltPlace"));
                Hud.Text("Text (1)", hint, "+");
            }
            if (item == "rotate")
            {
                Hud.Ui("mousew_icon", hint).gameObject.AddComponent<Image>();
            }
            Hud.Text("Text", hint, Localization.instance.Localize("$hud_" + item.ToLowerInvariant()));
        }
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    private void Awake() => instance = this;

    /// <summary>
    /// Prints the localized text, adding " x" and the amount when the amount is above one, and
    /// ignores the icon; the game's MessageHud shows the message on screen instead.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string shown = Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : "");
        GameHost.Print((type == MessageType.Center ? "message center: " : "message: ") + shown);
    }
}

/// <summary>
/// Only holds the text; the game's UITooltip also shows it in a tooltip while the pointer is over
/// the element.
/// </summary>
public class UITooltip : MonoBehaviour
{
    public string m_text = "";
}
