/*
 * Drives a computer-controlled guard player and labels it. On the client that owns the player's
 * view, or offline, Update finds the built-in PlayerAIPhilip and its parent PlayerAPI, hands them
 * to an ImperialGuardController, disables the built-in AI and then steps the controller every
 * frame. LateUpdate writes the guard name into the player's name labels through reflection on
 * TextMeshProUGUI while the guard is in play, and clears them otherwise.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace IxraVex.MonoBehaviors
{
    internal sealed class ImperialGuardBot : MonoBehaviour
    {
        private const string GuardName = "Imperial Guard";
        /// <summary>
        /// Resolved by name when the class loads; if the type or its text property is missing,
        /// labels are never touched.
        /// </summary>
        private static readonly System.Type NameTextType = AccessTools.TypeByName("TMPro.TextMeshProUGUI");
        private static readonly PropertyInfo NameText = NameTextType?.GetProperty("text");
        private Player guard;
        private ImperialGuardController controller;
        private Component[] nameLabels;

        private void Awake()
        {
            guard = GetComponent<Player>();
        }

        private void Update()
        {
            if (guard == null || guard.data.view == null || !PhotonNetwork.OfflineMode && !guard.data.view.IsMine) return;
            if (controller == null)
            {
                PlayerAIPhilip philip = GetComponentInChildren<PlayerAIPhilip>(true);
                PlayerAPI api = philip != null ? philip.GetComponentInParent<PlayerAPI>() : null;
                // Setup is retried every frame until both the AI and its API exist.
                if (philip == null || api == null) return;
                controller = new ImperialGuardController(guard, api, philip.gameObject);
                philip.enabled = false;
            }
            controller.Update();
        }

        private void LateUpdate()
        {
            if (guard == null || NameTextType == null || NameText == null) return;
            string expected = CourtMatch.IsPlaying(guard) && guard.data.healthHandler != null && !guard.data.healthHandler.isRespawning ? GuardName : "";
            if (nameLabels == null && expected.Length == 0) return;
            // The label cache is rebuilt when it is empty or when any cached label has been
            // destroyed.
            if (nameLabels == null || nameLabels.Length == 0 || nameLabels.Any(label => label == null))
                nameLabels = GetComponentsInChildren<PlayerName>(true).Select(name => name.GetComponent(NameTextType)).OfType<Component>().Where(label => label != null).ToArray();
            // Text is written only when it differs, compared ordinally.
            foreach (Component label in nameLabels)
                if (!string.Equals(NameText.GetValue(label) as string, expected, System.StringComparison.Ordinal))
                    NameText.SetValue(label, expected);
        }
    }
}
