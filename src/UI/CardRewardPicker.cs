/*
 * Draws an immediate-mode IMGUI panel on each call to Draw and returns the chosen card once it is
 * confirmed by the button or by Enter, and null on every other call. The layout uses a virtual
 * 1280×540 space scaled to the screen. Cards sit in a row 1100 units wide, and scrollOffset is
 * shared by the scrollbar, the mouse wheel and Select, which scrolls so the selected card fits in
 * view. Only the visible cards are drawn. Preview textures are requested on Repaint for the
 * visible range plus one card on each side, and Dispose releases them.
 */
using System;
using UnityEngine;

namespace IxraVex.UI
{
    internal sealed class CardRewardPicker : IDisposable
    {
        private const float PanelWidth = 1152f;
        private const float PanelHeight = 405f;
        private const float ScrollbarSpace = 22f;
        private const float CardWidth = 170f;
        private const float CardHeight = 234f;
        private const float CardGap = 12f;
        /// <summary>
        /// Each card starts 182 units after the one before it.
        /// </summary>
        private const float CardStep = CardWidth + CardGap;
        private const float RowWidth = 1100f;
        private const float WheelSpeed = 58f;

        private static Styles styles;

        private readonly CardInfo[] options;
        private readonly string title;
        private readonly string instruction;
        private readonly string confirmLabel;
        private float scrollOffset;

        /// <summary>
        /// The row is n×182 − 12 wide; 6 cards give 1080, which fits in 1100, while 7 cards give
        /// 1262, so MaxScroll becomes 162.
        /// </summary>
        private float ContentWidth => Mathf.Max(0f, options.Length * CardStep - CardGap);

        private float MaxScroll => Mathf.Max(0f, ContentWidth - RowWidth);

        private CardInfo Selection => selected >= 0 ? options[selected] : null;

        private readonly CloneCardPreviews previews = new CloneCardPreviews();
        /// <summary>
        /// A value of -1 means nothing is selected; Selection then returns null and the confirm
        /// button is disabled.
        /// </summary>
        private int selected = -1;

        internal CardRewardPicker(CardInfo[] options, string title, string instruction, string confirmLabel)
        {
            this.options = options;
            this.title = title;
            this.instruction = instruction;
            this.confirmLabel = confirmLabel;
        }

        internal void UpdatePreviews()
        {
            previews.Update();
        }

        internal CardInfo Draw(string playerName, int seconds)
        {
            // The scale fits the 1280×540 design into the screen; at 1920×1080 it is min(1.5, 2) =
            // 1.5, which makes the virtual screen 1280×720 and puts the panel at x = (1280 −
            // 1152)/2 = 64.
            float scale = Mathf.Min(Screen.width / 1280f, Screen.height / 540f);
            float width = Screen.width / scale;
            float height = Screen.height / scale;
            float panelHeight = PanelHeight + (MaxScroll > 0f ? ScrollbarSpace : 0f);
            var panel = new Rect((width - PanelWidth) * 0.5f, (height - panelHeight) * 0.5f, PanelWidth, panelHeight);

            // The matrix and color are saved and restored in finally, so the scale and tint do not
            // leak into later GUI code even when drawing throws.
            Matrix4x4 previousMatrix = GUI.matrix;
            Color previousColor = GUI.color;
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
            // Styles are created lazily on the first draw because GUI.skin may only be read during
            // OnGUI calls.
            Styles theme = styles ?? (styles = new Styles());
            // Input is handled before anything is drawn, so Enter with a selection returns the
            // card at once and skips the rest of the frame.
            if (HandleInput(panel))
                return Selection;

            Fill(screen, new Color32(4, 9, 16, 200));
            Fill(panel, DividerColor);
            Fill(Inset(panel, 1f), PanelColor);
            Fill(new Rect(panel.x + 1f, panel.y + 1f, panel.width - 2f, 3f), AccentColor);

            Label(new Rect(panel.x + 26f, panel.y + 16f, 460f, 39f), title, theme.Title);
            string hint = MaxScroll > 0f ? instruction + "  ·  Scroll or drag the scrollbar" : instruction;
            Label(new Rect(panel.x + 26f, panel.y + 54f, 650f, 26f), hint, theme.Muted);
            Label(new Rect(panel.xMax - 320f, panel.y + 22f, 294f, 34f), $"{playerName}  ·  {seconds}s", theme.Muted, 1f);

            var row = new Rect(panel.x + 26f, panel.y + 92f, RowWidth, CardHeight);
            // The scrollbar appears only when the row overflows; it is handled before DrawCardRow,
            // so the row uses the offset from this event.
            if (MaxScroll > 0f)
            {
                var scrollbar = new Rect(row.x, row.yMax + 7f, row.width, 18f);
                scrollOffset = Mathf.Clamp(
                    GUI.HorizontalScrollbar(scrollbar, scrollOffset, RowWidth, 0f, ContentWidth),
                    0f, MaxScroll);
            }
            DrawCardRow(row, theme);

            float footerY = panel.yMax - 50f;
            Fill(new Rect(panel.x + 26f, footerY - 12f, RowWidth, 1f), DividerColor);
            float nameX = panel.x + 27f;
            var button = new Rect(panel.xMax - 174f, footerY - 2f, 148f, 40f);
            Label(new Rect(nameX, footerY, button.x - nameX - 16f, 36f),
                Selection?.cardName ?? "No card selected",
                Selection == null ? theme.Muted : theme.Selected);

            // GUI.Button reports true only on the event that completes a click, so every other
            // call returns null.
            if (!DrawConfirmButton(button, Selection != null, theme))
                return null;
            return Selection;
        }

        /// <summary>
        /// With scrollOffset 162, FirstVisible is floor(162/182) = 0 and EndVisible is
        /// ceil(1262/182) = 7, so partly visible cards at both edges are included.
        /// </summary>
        private int FirstVisible => Mathf.FloorToInt(scrollOffset / CardStep);

        private int EndVisible => Mathf.Min(options.Length, Mathf.CeilToInt((scrollOffset + RowWidth) / CardStep));

        private void DrawCardRow(Rect viewport, Styles theme)
        {
            // Rows narrower than 1100 are centered; 6 cards give an offset of (1100 − 1080)/2 =
            // 10, and an overflowing row gets 0.
            float offset = Mathf.Max(0f, (RowWidth - ContentWidth) * 0.5f);
            Event current = Event.current;
            bool pointerInRow = viewport.Contains(current.mousePosition);

            if (pointerInRow && GUI.enabled && current.type == EventType.MouseDown && current.button == 0)
            {
                // The mouse x is mapped into row coordinates; x = 180 gives index 0, but 180 − 0 ≥
                // 170 puts it in the gap, so the click is ignored.
                float x = current.mousePosition.x - viewport.x - offset + scrollOffset;
                int index = Mathf.FloorToInt(x / CardStep);
                if (index >= 0 && index < options.Length && x - index * CardStep < CardWidth)
                {
                    Select(index);
                    current.Use();
                }
            }

            int first = FirstVisible;
            int end = EndVisible;
            if (current.type == EventType.Repaint)
            {
                // The preview range is widened by one card on each side and clipped to the array.
                int start = Mathf.Max(0, first - 1);
                int stop = Mathf.Min(options.Length, end + 1);
                previews.Show(options, start, stop - start);
            }

            GUI.BeginGroup(viewport);
            try
            {
                for (int index = first; index < end; index++)
                {
                    var rect = new Rect(offset + index * CardStep - scrollOffset, 0f, CardWidth, CardHeight);
                    DrawCard(rect, index, previews.TextureAt(index), pointerInRow, theme);
                }
            }
            finally
            {
                GUI.EndGroup();
            }
        }

        /// <summary>
        /// Returns true only for Enter or keypad Enter while a card is selected; the event is
        /// consumed even when nothing is selected, and with no options every input is ignored.
        /// </summary>
        private bool HandleInput(Rect panel)
        {
            Event current = Event.current;
            if (!GUI.enabled || options.Length == 0)
                return false;

            if (current.type == EventType.ScrollWheel && panel.Contains(current.mousePosition) && MaxScroll > 0f)
            {
                // Whichever wheel axis moved more is used, and the result is multiplied by 58 and
                // clamped to the scroll range.
                float delta = Mathf.Abs(current.delta.x) > Mathf.Abs(current.delta.y) ? current.delta.x : current.delta.y;
                scrollOffset = Mathf.Clamp(scrollOffset + delta * WheelSpeed, 0f, MaxScroll);
                current.Use();
            }
            else if (current.type == EventType.KeyDown)
            {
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
                    case KeyCode.Home:
                        Select(0);
                        current.Use();
                        break;
                    case KeyCode.End:
                        Select(options.Length - 1);
                        current.Use();
                        break;
                    case KeyCode.Return:
                    case KeyCode.KeypadEnter:
                        current.Use();
                        return Selection != null;
                }
            }
            return false;
        }

        /// <summary>
        /// A visible selection steps by one card, clamped to the ends; otherwise, including when
        /// nothing is selected, Right jumps to the first visible card and Left to the last visible
        /// one.
        /// </summary>
        private void MoveSelection(int direction)
        {
            int index = selected >= FirstVisible && selected < EndVisible
                ? Mathf.Clamp(selected + direction, 0, options.Length - 1)
                : direction > 0 ? FirstVisible : EndVisible - 1;
            Select(index);
        }

        /// <summary>
        /// The row is scrolled just enough to show the whole card; selecting index 6 at offset 0
        /// gives a right edge of 1262, so the offset becomes 162.
        /// </summary>
        private void Select(int index)
        {
            selected = index;
            float left = index * CardStep;
            float right = left + CardWidth;
            if (left < scrollOffset)
            {
                scrollOffset = left;
                return;
            }
            if (right > scrollOffset + RowWidth)
                scrollOffset = right - RowWidth;
        }

        private void DrawCard(Rect rect, int index, Texture image, bool pointerInRow, Styles theme)
        {
            bool isSelected = selected == index;
            bool hovered = pointerInRow && rect.Contains(Event.current.mousePosition);
            // The border shows the accent color when the card is selected and the muted color when
            // it is hovered, and the selected card gets a thicker 3-unit border.
            Fill(rect, isSelected ? AccentColor : hovered ? MutedColor : DividerColor);
            Rect inner = Inset(rect, isSelected ? 3f : 1f);
            Fill(inner, CardColor);

            // A preview texture replaces the icon and name when one is available.
            if (image != null)
            {
                GUI.DrawTexture(inner, image, ScaleMode.ScaleToFit);
                return;
            }

            CardInfo card = options[index];
            Sprite sprite = card.sprite;
            // The icon fits a box of at most 92 units with its aspect ratio kept; with an aspect
            // of 2 it is drawn 92 wide and 46 high, and the texture coordinates are normalized to
            // the sprite's region of its texture.
            if (sprite != null && !sprite.packed)
            {
                Rect spriteRect = sprite.rect;
                Texture2D texture = sprite.texture;
                float size = Mathf.Min(inner.width - 28f, 92f);
                float aspect = spriteRect.width / spriteRect.height;
                float iconWidth = size * Mathf.Min(1f, aspect);
                float iconHeight = size * Mathf.Min(1f, 1f / aspect);
                GUI.DrawTextureWithTexCoords(
                    new Rect(inner.center.x - iconWidth * 0.5f, inner.y + 23f, iconWidth, iconHeight),
                    texture,
                    new Rect(spriteRect.x / texture.width, spriteRect.y / texture.height,
                        spriteRect.width / texture.width, spriteRect.height / texture.height));
            }
            Label(new Rect(inner.x + 9f, inner.y + 119f, inner.width - 18f, 99f), card.cardName, theme.CardName, 0.5f);
        }

        private bool DrawConfirmButton(Rect rect, bool enabled, Styles theme)
        {
            // A disabled GUI.Button never reports a click; GUI.enabled is restored right after,
            // and the invisible button is then painted over with a fill and a label.
            bool active = GUI.enabled & enabled;
            bool wasEnabled = GUI.enabled;
            GUI.enabled = active;
            bool clicked = GUI.Button(rect, GUIContent.none, GUIStyle.none);
            GUI.enabled = wasEnabled;
            bool hovered = active && rect.Contains(Event.current.mousePosition);
            Fill(rect, active ? hovered ? TextColor : AccentColor : CardColor);
            Label(rect, confirmLabel, active ? theme.PrimaryButton : theme.Disabled, 0.5f);
            return clicked;
        }

        private static void Label(Rect rect, string text, GUIStyle style, float alignment = 0f)
        {
            var content = new GUIContent(text);
            // The label is sized to its content within rect and positioned by alignment, where 0
            // is left, 0.5 is centered and 1 is right, and it is always centered vertically.
            float width = Mathf.Min(rect.width, style.CalcSize(content).x + 2f);
            float height = Mathf.Min(rect.height, style.CalcHeight(content, width));
            GUI.Label(new Rect(rect.x + (rect.width - width) * alignment, rect.y + (rect.height - height) * 0.5f, width, height),
                content, style);
        }

        private static Rect Inset(Rect rect, float by)
        {
            return new Rect(rect.x + by, rect.y + by, rect.width - by * 2f, rect.height - by * 2f);
        }

        private static void Fill(Rect rect, Color paint)
        {
            // GUI.color is reset to white afterwards, not to its earlier value; Draw restores the
            // caller's color when it finishes.
            GUI.color = paint;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = Color.white;
        }

        public void Dispose()
        {
            previews.Dispose();
        }

        private static readonly Color PanelColor = new Color32(13, 25, 39, 252);
        private static readonly Color DividerColor = new Color32(49, 71, 92, 255);
        private static readonly Color CardColor = new Color32(9, 18, 29, 255);
        private static readonly Color AccentColor = new Color32(121, 230, 211, 255);
        private static readonly Color TextColor = new Color32(236, 243, 250, 255);
        private static readonly Color MutedColor = new Color32(166, 187, 206, 255);

        private sealed class Styles
        {
            private static GUIStyle TextStyle(int size, Color color, bool wrap = false)
            {
                return new GUIStyle(GUI.skin.label)
                {
                    fontSize = size,
                    wordWrap = wrap,
                    normal = { textColor = color }
                };
            }

            internal readonly GUIStyle Title = TextStyle(32, TextColor);
            internal readonly GUIStyle Muted = TextStyle(17, MutedColor);
            internal readonly GUIStyle Selected = TextStyle(19, AccentColor);
            internal readonly GUIStyle CardName = TextStyle(20, TextColor, true);
            internal readonly GUIStyle PrimaryButton = TextStyle(19, CardColor);
            internal readonly GUIStyle Disabled = TextStyle(19, MutedColor);
        }
    }
}
