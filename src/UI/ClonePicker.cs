/*
 * Draws a modal picker over a fixed array of cards, six per page in one row, and returns a card
 * from Draw only on the frame the player confirms it, otherwise null. The owner calls Draw from
 * OnGUI every frame and UpdatePreviews from LateUpdate. Draw scales a 1280×540 virtual canvas onto
 * the screen. DrawPanel lets HandleInput consume scroll, arrow and Enter events first, then lays
 * out the page's cards and the buttons. Changing page asks CloneCardPreviews to render that page;
 * each slot falls back to sprite art and name while its texture is null.
 */
using System;
using System.Linq;
using ModdingUtils.Utils;
using UnityEngine;

namespace IxraVex.UI;

/// <summary>
/// A paginated, arrow-key–navigable picker over a player's owned cards.
/// </summary>
internal sealed class ClonePicker : IDisposable
{
    /// <summary>Six cards per page, shown in a single row.</summary>
    private const int CardsPerPage = 6;
    /// <summary>
    /// Sizes are in the virtual units set up by Draw, not pixels; six 170-wide cards plus five
    /// 12-unit gaps take 1080 of the 1152 panel width.
    /// </summary>
    private const float PanelWidth = 1152f;
    private const float PanelHeight = 405f;
    private const float CardWidth = 170f;
    private const float CardHeight = 234f;
    private const float CardGap = 12f;

    private static readonly Color PanelColor = new Color32(13, 25, 39, 252);
    private static readonly Color DividerColor = new Color32(49, 71, 92, 255);
    private static readonly Color CardColor = new Color32(9, 18, 29, 255);
    private static readonly Color AccentColor = new Color32(121, 230, 211, 255);
    private static readonly Color TextColor = new Color32(236, 243, 250, 255);
    private static readonly Color MutedColor = new Color32(166, 187, 206, 255);

    /// <summary>Lazily built on first draw; GUI styles may only be created from OnGUI.</summary>
    private static Styles styles;

    /// <summary>Purpose-built GUIStyles.</summary>
    private sealed class Styles
    {
        private static GUIStyle TextStyle(int size, Color color, bool wrap = false)
            => new GUIStyle(GUI.skin.label) { fontSize = size, wordWrap = wrap, normal = { textColor = color } };

        internal readonly GUIStyle Title = TextStyle(32, TextColor);
        internal readonly GUIStyle Muted = TextStyle(17, MutedColor);
        internal readonly GUIStyle Selected = TextStyle(19, AccentColor);
        internal readonly GUIStyle CardName = TextStyle(20, TextColor, true);
        internal readonly GUIStyle Page = TextStyle(15, MutedColor);
        /// <summary>
        /// Uses the card color as text so the label reads against the light accent or text-colored
        /// border fill painted under a primary or hovered button.
        /// </summary>
        internal readonly GUIStyle PrimaryButton = TextStyle(19, CardColor);
        internal readonly GUIStyle Button = TextStyle(19, TextColor);
        internal readonly GUIStyle Disabled = TextStyle(19, MutedColor);
    }
    private readonly CardInfo[] options;
    private readonly CloneCardPreviews previews = new CloneCardPreviews();
    private int page;
    /// <summary>
    /// Ceiling division: 13 options give (13 + 5) / 6 = 3 pages, and 0 options give 0 pages.
    /// </summary>
    private int PageCount => (options.Length + CardsPerPage - 1) / CardsPerPage;
    /// <summary>
    /// An index into the whole options array, not into the current page; -1 means nothing is
    /// selected.
    /// </summary>
    private int selected = -1;
    /// <summary>
    /// The page whose previews were last requested; starting at -1 forces previews.Show on the
    /// first draw.
    /// </summary>
    private int previewPage = -1;
    private CardInfo Selection => selected >= 0 ? options[selected] : null;

    internal ClonePicker(CardInfo[] options)
    {
        this.options = options;
    }

    /// <summary>
    /// Renders one owned card off-screen. Called from <c>LateUpdate</c>, after the
    /// previous frame's draw has reached the renderer, so the single render
    /// texture is never cleared before it is read.
    /// </summary>
    internal void UpdatePreviews()
    {
        previews.Update();
    }

    internal CardInfo Draw(string playerName, int seconds)
    {
        // Fits the virtual canvas inside the screen: at 1920×1080 the scale is min(1.5, 2) = 1.5,
        // giving a 1280×720 virtual area and a panel at x = 64, y = 157.5.
        float scale = Mathf.Min(Screen.width / 1280f, Screen.height / 540f);
        float width = Screen.width / scale;
        float height = Screen.height / scale;
        Rect panel = new Rect((width - PanelWidth) * 0.5f, (height - PanelHeight) * 0.5f, PanelWidth, PanelHeight);

        // GUI.matrix and GUI.color are global IMGUI state, so they are saved here and restored in
        // finally to keep other OnGUI code from being drawn scaled, even if drawing throws.
        var previousMatrix = GUI.matrix;
        var previousColor = GUI.color;
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
        GUI.color = Color.white;
        try
        {
            return DrawPanel(panel, new Rect(0f, 0f, width, height), playerName, seconds);
        }
        finally
        {
            GUI.matrix = previousMatrix;
            GUI.color = previousColor;
        }
    }

    private CardInfo DrawPanel(Rect panel, Rect screen, string playerName, int seconds)
    {
        Styles theme = styles ?? (styles = new Styles());

        // Input is handled before any control is drawn, so arrow keys and Enter are consumed
        // before GUI.Button sees them; a confirmation returns at once and nothing is drawn that
        // frame.
        if (HandleInput(panel))
        {
            return Selection;
        }

        int first = page * CardsPerPage;
        // On a short last page fewer slots are used: with 13 options, page 2 has first = 12 and
        // count = 1.
        int count = Mathf.Min(CardsPerPage, options.Length - first);
        // Previews are requested only when the page differs from the last request, so a page
        // change made by the buttons later in this draw reaches the previews on the next frame.
        if (previewPage != page)
        {
            previews.Show(options, first, count);
            previewPage = page;
        }

        // Dims the whole virtual screen behind the panel.
        Fill(screen, new Color32(4, 9, 16, 200));
        Fill(panel, DividerColor);
        Fill(Inset(panel, 1f), PanelColor);
        Fill(new Rect(panel.x + 1f, panel.y + 1f, panel.width - 2f, 3f), AccentColor);
        Label(new Rect(panel.x + 26f, panel.y + 16f, 460f, 39f), "Clone", theme.Title);
        Label(new Rect(panel.x + 26f, panel.y + 54f, 510f, 26f), "Choose a card you own", theme.Muted);
        Label(new Rect(panel.xMax - 320f, panel.y + 22f, 294f, 34f), $"{playerName}  ·  {seconds}s", theme.Muted, 1f);

        // Center however many cards this page holds.
        float totalWidth = count * CardWidth + (count - 1) * CardGap;
        // With one card, totalWidth = 170 and the card starts 491 units into the panel.
        float start = panel.x + (panel.width - totalWidth) * 0.5f;

        for (int i = 0; i < count; i++)
        {
            Rect rect = new Rect(start + i * (CardWidth + CardGap), panel.y + 92f, CardWidth, CardHeight);
            DrawCard(rect, first + i, previews.TextureAt(i), theme);
        }

        Fill(new Rect(panel.x + 26f, panel.y + 343f, panel.width - 52f, 1f), DividerColor);
        float bottom = panel.y + 355f;
        float labelX = panel.x + 27f;

        // Page buttons appear only with more than one page; labelX then moves right so the
        // selected-card label clears them.
        if (PageCount > 1)
        {
            if (DrawButton(new Rect(panel.x + 26f, bottom, 42f, 36f), "‹", page > 0, false, theme))
            {
                page--;
            }

            Label(new Rect(panel.x + 70f, bottom, 68f, 36f), $"{page + 1} / {PageCount}", theme.Page, 0.5f);

            if (DrawButton(new Rect(panel.x + 140f, bottom, 42f, 36f), "›", page + 1 < PageCount, false, theme))
            {
                page++;
            }

            labelX = panel.x + 204f;
        }

        Rect button = new Rect(panel.xMax - 174f, bottom - 2f, 148f, 40f);
        // The label ends 16 units before the Clone button so a long card name never runs under it.
        Label(new Rect(labelX, bottom, button.x - labelX - 16f, 36f),
            Selection?.cardName ?? "No card selected", Selection == null ? theme.Muted : theme.Selected);

        // The Clone button stays disabled until a card is selected, and returns the selection only
        // on the frame it is clicked.
        if (!DrawButton(button, "Clone", Selection != null, true, theme))
        {
            return null;
        }

        return Selection;
    }

    private bool HandleInput(Rect panel)
    {
        Event current = Event.current;
        if (current.type == EventType.ScrollWheel && panel.Contains(current.mousePosition) && PageCount > 1)
        {
            // Horizontal scroll is preferred when present; only the sign counts, so each wheel
            // event moves one page, clamped to the valid range.
            float delta = current.delta.x != 0f ? current.delta.x : current.delta.y;
            page = Mathf.Clamp(page + Math.Sign(delta), 0, PageCount - 1);
            current.Use();
            return false;
        }

        if (current.type != EventType.KeyDown)
        {
            return false;
        }

        switch (current.keyCode)
        {
            case KeyCode.LeftArrow:
                MoveSelection(-1);
                current.Use();
                break;
            case KeyCode.RightArrow:
                MoveSelection(1);
                current.Use();
                break;
            // Enter is consumed even with no selection but confirms only when a card is selected.
            case KeyCode.Return:
            case KeyCode.KeypadEnter:
                current.Use();
                return Selection != null;
        }

        return false;
    }

    /// <summary>
    /// If the selection is on the visible page, steps by one through the whole list, clamped at its
    /// ends, and the page follows; otherwise Right jumps to the page's first card and Left to its
    /// last. With 13 options and card 5 selected on page 0, Right selects 6 and moves to page 1.
    /// With no options there is nothing to select.
    /// </summary>
    private void MoveSelection(int direction)
    {
        if (options.Length == 0) return;
        int first = page * CardsPerPage;
        int last = Mathf.Min(first + CardsPerPage, options.Length) - 1;
        selected = selected >= first && selected <= last
            ? Mathf.Clamp(selected + direction, 0, options.Length - 1)
            : (direction > 0 ? first : last);
        page = selected / CardsPerPage;
    }

    private void DrawCard(Rect rect, int index, Texture image, Styles theme)
    {
        // An invisible button is drawn first to catch the click, so the selection changes before
        // this frame's highlight is chosen.
        if (GUI.Button(rect, GUIContent.none, GUIStyle.none))
        {
            selected = index;
        }

        bool isSelected = selected == index;
        bool hover = rect.Contains(Event.current.mousePosition);
        Fill(rect, isSelected ? AccentColor : (hover ? MutedColor : DividerColor));

        // A selected card gets a 3-unit accent border instead of a 1-unit one.
        Rect card = Inset(rect, isSelected ? 3f : 1f);
        Fill(card, CardColor);

        // A rendered preview replaces the sprite art and name entirely.
        if (image != null)
        {
            GUI.DrawTexture(card, image, ScaleMode.ScaleToFit);
            return;
        }

        CardInfo info = options[index];

        Sprite art = info.sprite;
        // Only unpacked sprites are drawn, using their rect as texture coordinates.
        if (art != null && !art.packed)
        {
            Rect region = art.rect;
            Texture2D texture = art.texture;
            // Fits the art in a square of at most 92 units: aspect 2 gives 92×46 and aspect 0.5
            // gives 46×92.
            float maxWidth = Mathf.Min(card.width - 28f, 92f);
            float aspect = region.width / region.height;
            float artWidth = maxWidth * Mathf.Min(1f, aspect);
            float artHeight = maxWidth * Mathf.Min(1f, 1f / aspect);
            // Texture coordinates are the sprite rect divided by the texture size, so only the
            // sprite's region is drawn.
            GUI.DrawTextureWithTexCoords(
                new Rect(card.center.x - artWidth * 0.5f, card.y + 23f, artWidth, artHeight), texture,
                new Rect(region.x / texture.width, region.y / texture.height,
                    region.width / texture.width, region.height / texture.height));
        }

        Label(new Rect(card.x + 9f, card.y + 119f, card.width - 18f, 99f), info.cardName, theme.CardName, 0.5f);
    }

    private static bool DrawButton(Rect rect, string label, bool enabled, bool primary, Styles theme)
    {
        // The button is disabled if either the caller or an enclosing GUI.enabled says so; the
        // outer state is restored at once so later controls are unaffected.
        bool wasEnabled = GUI.enabled;
        enabled &= wasEnabled;
        GUI.enabled = enabled;
        bool clicked = GUI.Button(rect, GUIContent.none, GUIStyle.none);
        GUI.enabled = wasEnabled;

        bool hover = enabled && rect.Contains(Event.current.mousePosition);
        Color border = primary ? AccentColor : DividerColor;
        if (!enabled)
        {
            // A disabled button's fill matches the card color, so it shows no visible border.
            border = CardColor;
        }
        else if (hover)
        {
            border = primary ? TextColor : MutedColor;
        }

        Fill(rect, border);
        GUIStyle style = !enabled ? theme.Disabled : (primary || hover ? theme.PrimaryButton : theme.Button);
        Label(rect, label, style, 0.5f);
        return clicked;
    }

    private static void Label(Rect rect, string text, GUIStyle style, float alignment = 0f)
    {
        var content = new GUIContent(text);
        // Shrinks the rect to the text size, then places it by alignment: 0 is left, 0.5 centered
        // and 1 right; it is always centered vertically.
        float width = Mathf.Min(rect.width, style.CalcSize(content).x + 2f);
        float height = Mathf.Min(rect.height, style.CalcHeight(content, width));
        GUI.Label(new Rect(rect.x + (rect.width - width) * alignment, rect.y + (rect.height - height) * 0.5f, width, height), content, style);
    }

    private static Rect Inset(Rect rect, float by) => new Rect(rect.x + by, rect.y + by, rect.width - by * 2f, rect.height - by * 2f);

    private static void Fill(Rect rect, Color paint)
    {
        // Tints the white texture with the paint color, then sets GUI.color back to white, which
        // Draw also sets before drawing.
        GUI.color = paint;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        GUI.color = Color.white;
    }

    /// <summary>
    /// The owner calls this when the offer closes, which releases the preview renderer.
    /// </summary>
    public void Dispose()
    {
        previews.Dispose();
    }
}
