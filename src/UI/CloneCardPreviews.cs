/*
 * Renders a sliding window of cards into small textures for a card-choosing screen by cloning each
 * card prefab far away and photographing it with a private, disabled camera. Show keeps only
 * previews whose indexes fall in the requested window. Update must run each frame: it captures
 * each clone at most twice, about 0.1 s after creation and again at 0.5 s, then destroys the clone
 * but keeps its texture. TextureAt returns null until a preview's first capture. When no clone is
 * left waiting, Update tears down the stage and camera; a later Show rebuilds them, and Dispose
 * frees everything.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
namespace IxraVex.UI
{
    internal sealed class CloneCardPreviews : System.IDisposable
    {
        /// <summary>
        /// The 320 by 440 pixel size also sets the camera aspect and, divided by five, the spacing
        /// between clones.
        /// </summary>
        private const int TextureWidth = 320, TextureHeight = 440;
        private const float CameraDistance = 8f;
        private static readonly Vector3 PreviewOrigin = new Vector3(4096f, -4096f, 0f);
        /// <summary>
        /// Reused buffer for GetWorldCorners, which fills it bottom-left, top-left, top-right,
        /// bottom-right.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// Keyed by index into the array passed to Show; an entry outlives its clone and holds the
        /// texture until its index leaves the window.
        /// </summary>
        private readonly Dictionary<int, Preview> previews =
            new Dictionary<int, Preview>();
        private GameObject stage;
        private Camera camera;
        /// <summary>
        /// -1 and 0 mean no window, so the first Show after construction or Dispose rebuilds.
        /// </summary>
        private int windowStart = -1, windowCount = 0;

        private sealed class Preview
        {
            internal readonly string Name;
            internal GameObject Card;
            internal RectTransform Front;
            internal RenderTexture Texture;
            /// <summary>
            /// Read when the preview is built: capture may start two frames and 0.1 s later, and
            /// the clone is freed by the first pass at or after 0.5 s.
            /// </summary>
            internal readonly int FrameReady = Time.frameCount + 2;
            internal readonly float FinalCapture = Time.unscaledTime + 0.5f;
            internal float NextCapture = Time.unscaledTime + 0.1f;

            internal Preview(string name)
            {
                Name = name;
            }

            internal void ReleaseCard()
            {
                if (Card != null)
                {
                    // Hidden at once because Object.Destroy takes effect later in the frame.
                    Card.SetActive(false);
                    Object.Destroy(Card);
                    Card = null;
                }
                Front = null;
            }

            internal void ReleaseTexture()
            {
                if (Texture != null)
                {
                    Texture.Release();
                    Object.Destroy(Texture);
                    Texture = null;
                }
            }
        }

        internal Texture TextureAt(int index)
        {
            return previews.TryGetValue(index, out Preview preview) ?
                preview.Texture : null;
        }

        internal void Show(CardInfo[] cards, int first, int count)
        {
            // With no card-choice screen the window is not recorded, so the same request is tried
            // again on a later call. cards must have an entry for each index in the window.
            if (CardChoice.instance == null || first == windowStart &&
                count == windowCount)
                return;
            windowStart = first;
            windowCount = count;
            int end = first + count;
            // Keys are copied with ToArray because entries are removed inside the loop.
            foreach (int index in previews.Keys.Where(
                index => index < first || index >= end).ToArray())
            {
                previews[index].ReleaseCard();
                previews[index].ReleaseTexture();
                previews.Remove(index);
            }
            for (int index = first; index < end; index++)
            {
                // Indexes still in the window keep their preview; moving from 0..4 to 1..5 frees
                // index 0 and builds only index 5.
                if (previews.ContainsKey(index)) continue;
                // Checked per new preview because Update may have torn the stage down after
                // earlier captures.
                EnsureStage();
                CreatePreview(cards[index], index);
            }
        }

        private void EnsureStage()
        {
            if (stage != null) return;
            stage = new GameObject("IxraVex Clone previews");
            stage.transform.position = PreviewOrigin;
            GameObject cameraObject = new GameObject("Preview camera");
            cameraObject.transform.SetParent(stage.transform, false);
            camera = cameraObject.AddComponent<Camera>();
            // Disabled so it draws only when Capture calls Render.
            camera.enabled = false;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color32(9, 18, 29, 255);
            camera.orthographic = true;
            camera.useOcclusionCulling = false;
            camera.nearClipPlane = .1f;
            camera.farClipPlane = 16f;
        }

        private void CreatePreview(CardInfo card, int index)
        {
            Preview preview = new Preview(card.cardName);
            // Added before the clone is built, so a failed build leaves an emptied entry that is
            // not retried while the index stays in the window.
            previews.Add(index, preview);
            try
            {
                // Index 3, for example, sits 192 units right of the origin.
                Vector3 position = PreviewOrigin + Vector3.right * (
                    TextureWidth / 5f * index);
                GameObject instance = Object.Instantiate(card.gameObject,
                    position, Quaternion.identity, stage.transform);
                preview.Card = instance;
                instance.SetActive(true);
                foreach (Rigidbody2D body in instance
                    .GetComponentsInChildren<Rigidbody2D>(true))
                    body.simulated = false;
                foreach (Collider2D collider in instance
                    .GetComponentsInChildren<Collider2D>(true))
                    collider.enabled = false;
                CardVisuals visuals = instance.GetComponentInChildren<CardVisuals>();
                if (visuals != null)
                {
                    visuals.firstValueToSet = true;
                    // With no Front, Update never captures this card and just frees it at the
                    // final time.
                    preview.Front = visuals.transform
                        .Find("Canvas/Front") as RectTransform;
                }
                SetScaleToZero scale = instance.GetComponentInChildren<SetScaleToZero>();
                if (scale != null)
                {
                    scale.enabled = false;
                    scale.transform.localScale = Vector3.one * 1.15f;
                }
            }
            catch (System.Exception error)
            {
                Skip(preview, error);
            }
        }

        internal void Update()
        {
            if (camera == null) return;
            float now = Time.unscaledTime;
            bool active = false;
            foreach (Preview preview in previews.Values)
            {
                if (preview.Card == null) continue;
                // A clone still waiting for its ready frame or next capture time keeps the stage
                // alive.
                if (Time.frameCount < preview.FrameReady ||
                    now < preview.NextCapture)
                {
                    active = true;
                    continue;
                }
                if (preview.Front != null)
                {
                    try { Capture(preview, camera); }
                    catch (System.Exception error)
                    {
                        Skip(preview, error);
                        continue;
                    }
                }
                // A capture at or after the final time is the last; an earlier one schedules one
                // more at the final time, e.g. at 0.12 s, then 0.5 s, then release.
                if (now >= preview.FinalCapture)
                    preview.ReleaseCard();
                else
                {
                    preview.NextCapture = preview.FinalCapture;
                    active = true;
                }
            }
            // Reached only when every clone has been freed or never made, so nothing waiting is
            // lost.
            if (!active) DestroyStage();
        }

        private void Capture(Preview preview, Camera renderer)
        {
            RectTransform front = preview.Front;
            front.GetWorldCorners(corners);
            // Bottom-left to bottom-right and bottom-left to top-left give the rect's world size
            // whatever its rotation.
            float width = Vector3.Distance(corners[0], corners[3]);
            float height = Vector3.Distance(corners[0], corners[1]);
            // A collapsed Front falls back to its Background child; if both stay tiny the card is
            // skipped this pass.
            if (width < .01f || height < .01f)
            {
                RectTransform background = front.Find("Background") as RectTransform;
                if (background != null)
                {
                    background.GetWorldCorners(corners);
                    width = Vector3.Distance(corners[0], corners[3]);
                    height = Vector3.Distance(corners[0], corners[1]);
                }
            }
            if (width < .01f || height < .01f) return;
            // The midpoint of the diagonal, nudged up the card by 4% of its height.
            Vector3 center = (corners[0] + corners[2]) * .5f + front.up * (height * .04f);
            renderer.transform.SetPositionAndRotation(center -
                front.forward * CameraDistance, front.rotation);
            renderer.aspect = TextureWidth / (float)TextureHeight;
            // Orthographic size is half the view height, so 0.64 leaves a 28% margin. Height 4 and
            // width 3 give 3 / 0.727 = 4.125, size 2.64, a view 5.28 units tall.
            renderer.orthographicSize = .64f * Mathf.Max(height,
                width / renderer.aspect);
            if (preview.Texture == null)
            {
                preview.Texture = new RenderTexture(TextureWidth,
                    TextureHeight, 24, RenderTextureFormat.ARGB32)
                    { name = "IxraVex Clone card" };
                // Throwing lets Update's catch hand the preview to Skip.
                if (!preview.Texture.Create())
                    throw new System.InvalidOperationException(
                        "Could not allocate the card preview.");
            }
            // The camera target and active render texture are restored even if Render throws.
            RenderTexture previous = RenderTexture.active;
            renderer.targetTexture = preview.Texture;
            try { renderer.Render(); }
            finally
            {
                renderer.targetTexture = null;
                RenderTexture.active = previous;
            }
        }

        private static void Skip(Preview preview, System.Exception error)
        {
            // The entry stays in the dictionary, so the card is not rebuilt.
            Debug.LogWarning("King's Mod could not show the Clone preview for " +
                preview.Name + ": " + error.Message);
            preview.ReleaseCard();
            preview.ReleaseTexture();
        }

        private void DestroyStage()
        {
            if (stage != null)
            {
                stage.SetActive(false);
                // Destroying the stage also destroys any clones parented under it.
                Object.Destroy(stage);
            }
            stage = null;
            camera = null;
        }

        public void Dispose()
        {
            DestroyStage();
            // Clones die with the stage; textures must be released one by one.
            foreach (Preview preview in previews.Values)
                preview.ReleaseTexture();
            previews.Clear();
            windowStart = -1;
            windowCount = 0;
        }
    }
}
