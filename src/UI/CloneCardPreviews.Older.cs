/*
 * Produces render-texture snapshots of real card prefabs for other code to read through TextureAt.
 * Show copies the requested cards into a stage far from the playing area and sets up a disabled
 * orthographic camera. The owner must call Update each frame; it captures every card into its own
 * texture at about 0.1 s and again at 0.5 s, then destroys the stage while keeping the textures.
 * Each Show or Dispose frees the previous textures, and a card that throws at any step is hidden
 * and logged without affecting the others.
 */
using System;
using System.Diagnostics;
using UnityEngine;

namespace IxraVex.UI
{
    /// <summary>
    /// Renders the actual card frame and artwork to textures. Cards stay in place inside a distant
    /// offscreen stage, and a short-lived camera draws each preview into its own target texture.
    /// </summary>
    internal sealed class CloneCardPreviews : IDisposable
    {
        /// <summary>
        /// Per-card state: the staged copy and its front rectangle exist only while the stage does,
        /// whereas the texture lasts until it is released.
        /// </summary>
        private sealed class Preview
        {
            internal readonly string Name;
            internal GameObject Card;
            internal RectTransform Front;
            internal RenderTexture Texture;

            internal Preview(string name)
            {
                Name = name;
            }

            /// <summary>
            /// Frees the GPU memory, destroys the texture object and clears the field, so a second
            /// call does nothing and TextureAt returns null afterwards.
            /// </summary>
            internal void ReleaseTexture()
            {
                if (Texture != null)
                {
                    Texture.Release();
                    UnityEngine.Object.Destroy(Texture);
                    Texture = null;
                }
            }
        }

        private const int TextureWidth = 320, TextureHeight = 440;
        private const float CameraDistance = 8f;
        private static readonly Vector3 PreviewOrigin = new Vector3(4096f, -4096f, 0f);
        /// <summary>
        /// Reused buffer for GetWorldCorners, which fills it in Unity's order: bottom-left,
        /// top-left, top-right, bottom-right.
        /// </summary>
        private readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// Kept as an empty array rather than null, so the loops in Update, DestroyStage and
        /// Dispose need no null check.
        /// </summary>
        private Preview[] previews = Array.Empty<Preview>();
        private GameObject stage;
        private Camera camera;
        private int frameReady;
        private float nextCapture, finalCapture;

        /// <summary>
        /// Returns null for an index past the end, for a card not yet captured, or for a skipped
        /// card; the index must not be negative.
        /// </summary>
        internal Texture TextureAt(int index) => index < previews.Length ? previews[index].Texture : null;

        internal void Show(CardInfo[] cards, int first, int count)
        {
            // Clears any earlier previews first, so they are freed even when this call returns
            // early.
            Dispose();
            if (CardChoice.instance == null || count == 0) return;
            stage = new GameObject("IxraVex Clone previews");
            stage.transform.position = PreviewOrigin;
            var cameraObject = new GameObject("Preview camera");
            cameraObject.transform.SetParent(stage.transform, false);
            camera = cameraObject.AddComponent<Camera>();
            // The camera stays disabled so it never renders on its own; Capture calls Render
            // explicitly instead.
            camera.enabled = false;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color32(9, 18, 29, 255);
            camera.orthographic = true;
            camera.useOcclusionCulling = false;
            camera.nearClipPlane = .1f;
            // Capture places the camera CameraDistance behind the card, so a far plane at twice
            // that distance reaches the card with room beyond it.
            camera.farClipPlane = CameraDistance * 2;
            previews = new Preview[count];
            for (int index = 0; index < count; index++)
            {
                // Reads cards[first] through cards[first + count - 1], so the caller must keep
                // that range inside the array.
                var info = cards[first + index];
                var preview = new Preview(info.cardName);
                previews[index] = preview;
                try
                {
                    // Copies are spaced 64 units apart along x from the stage origin; for example,
                    // index 2 sits at x = 4224.
                    var worldPosition = PreviewOrigin + Vector3.right * (64 * index);
                    var copy = UnityEngine.Object.Instantiate(info.gameObject, worldPosition, Quaternion.identity, stage.transform);
                    preview.Card = copy;
                    copy.SetActive(true);
                    // Physics is switched off on the copy, so its bodies don't move and its
                    // colliders don't touch anything.
                    foreach (var rigidbody in copy.GetComponentsInChildren<Rigidbody2D>(true)) rigidbody.simulated = false;
                    foreach (var collider in copy.GetComponentsInChildren<Collider2D>(true)) collider.enabled = false;
                    var visuals = copy.GetComponentInChildren<CardVisuals>();
                    if (visuals != null)
                    {
                        visuals.firstValueToSet = true;
                        // Front stays null when CardVisuals or the Canvas/Front child is missing,
                        // and Update then skips this card, which never gets a texture.
                        preview.Front = visuals.transform.Find("Canvas/Front") as RectTransform;
                    }
                    var scale = copy.GetComponentInChildren<SetScaleToZero>();
                    if (scale != null)
                    {
                        // The SetScaleToZero component is disabled and its object's scale is set
                        // to 1.15 before any capture.
                        scale.enabled = false;
                        scale.transform.localScale = Vector3.one * 1.15f;
                    }
                }
                catch (Exception error) { Skip(preview, error); }
            }
            // Captures wait at least two frames and 0.1 s after Show; finalCapture, 0.5 s after
            // Show, is the second and last capture time.
            frameReady = Time.frameCount + 2;
            nextCapture = Time.unscaledTime + .1f;
            finalCapture = Time.unscaledTime + .5f;
        }

        internal void Update()
        {
            var renderer = camera;
            // Returns at once after DestroyStage, because that method clears camera.
            if (renderer == null || Time.frameCount < frameReady || Time.unscaledTime < nextCapture) return;
            foreach (var preview in previews)
            {
                if (preview.Front == null) continue;
                try { Capture(preview, renderer); }
                catch (Exception error) { Skip(preview, error); }
            }
            // For example, Show at t = 10 sets nextCapture to 10.1 and finalCapture to 10.5. The
            // pass at 10.1 moves nextCapture to 10.5, and the pass at or after 10.5 destroys the
            // stage, so each card is captured at most twice.
            if (Time.unscaledTime >= finalCapture) DestroyStage();
            else nextCapture = finalCapture;
        }

        private void Capture(Preview preview, Camera renderer)
        {
            var front = preview.Front;
            // RectTransform scale already includes the card-choice animation. Measure its visible
            // frame rather than its authored size, so a Clone drawn as Tiny is tight but uncut.
            front.GetWorldCorners(corners);
            // Width runs from bottom-left to bottom-right and height from bottom-left to top-left,
            // so both are world-space lengths after any scaling and rotation.
            float width = Vector3.Distance(corners[0], corners[3]), height = Vector3.Distance(corners[0], corners[1]);
            if (width < .01f || height < .01f)
            {
                // A child with zero size makes its parent's Canvas corners degenerate. Measure the
                // complete front artwork, whose rectangle has a stable size.
                if (front.Find("Background") is RectTransform frame)
                {
                    frame.GetWorldCorners(corners);
                    width = Vector3.Distance(corners[0], corners[3]);
                    height = Vector3.Distance(corners[0], corners[1]);
                }
            }
            // If even the Background frame is degenerate, this card gets no texture in this pass
            // and can be tried again in the final pass.
            if (width < .01f || height < .01f) return;
            // The centre is the midpoint of the diagonal, moved up along the card by 4% of its
            // height.
            var center = (corners[0] + corners[2]) * .5f + front.up * (height * .04f);
            // The camera sits CameraDistance back along front.forward and copies the card's
            // rotation, so it looks straight at the front.
            renderer.transform.SetPositionAndRotation(center - front.forward * CameraDistance, front.rotation);
            renderer.aspect = (float)TextureWidth / TextureHeight;
            // Account for a wide card on a taller texture as well as the normal tall height.
            renderer.orthographicSize = .64f * Mathf.Max(height, width / renderer.aspect);
            // The texture is allocated on the first capture that gets this far and reused by the
            // second.
            if (preview.Texture == null)
            {
                preview.Texture = new RenderTexture(TextureWidth, TextureHeight, 24, RenderTextureFormat.ARGB32)
                { name = "IxraVex Clone card" };
                // A failed allocation throws, so Update's catch skips the card and releases the
                // texture.
                if (!preview.Texture.Create()) throw new InvalidOperationException("Could not allocate the card preview.");
            }
            // RenderTexture.active is saved and restored, and targetTexture is cleared in finally,
            // so even a throwing Render leaves the global render target as it was.
            var previousTexture = RenderTexture.active;
            renderer.targetTexture = preview.Texture;
            try { renderer.Render(); }
            finally { renderer.targetTexture = null; RenderTexture.active = previousTexture; }
        }

        private static void Skip(Preview preview, Exception error)
        {
            UnityEngine.Debug.LogWarning($"King's Mod could not show the Clone preview for {preview.Name}: {error.Message}");
            // Hides the copy, clears Front so later Update passes skip it, and releases the
            // texture so TextureAt returns null for this card.
            if (preview.Card != null) preview.Card.SetActive(false);
            preview.Front = null;
            preview.ReleaseTexture();
        }

        private void DestroyStage()
        {
            if (stage != null)
            {
                // Deactivating first hides the stage at once, because Destroy takes effect only at
                // the end of the frame.
                stage.SetActive(false);
                UnityEngine.Object.Destroy(stage);
            }
            stage = null;
            camera = null;
            // Textures are kept here; only the references to the destroyed objects are cleared.
            foreach (var preview in previews) { preview.Card = null; preview.Front = null; }
        }

        public void Dispose()
        {
            DestroyStage();
            // Unlike DestroyStage, this also frees every texture and empties the array, so
            // TextureAt returns null for every index afterwards.
            foreach (var preview in previews) preview.ReleaseTexture();
            previews = Array.Empty<Preview>();
        }
    }
}
