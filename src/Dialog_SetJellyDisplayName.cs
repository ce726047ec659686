/*
 * A pausing modal window where the player types a display name, sees live validation and a length
 * counter, and submits it. Each frame the trimmed text is validated and the OK button is disabled
 * while a rule fails. A valid submit hands the trimmed name to the network sender inside a queued
 * long event before the window closes.
 */
using DK_Patches.Helpers;
using RimWorld;
using System;
using UnityEngine;
using Verse;

namespace DK_Patches
{
    public class Dialog_SetJellyDisplayName : Window
    {
        private const int MaxChars = 20;
        private string input = "";

        public override Vector2 InitialSize => new Vector2(520f, 240f);

        public Dialog_SetJellyDisplayName()
        {
            doCloseX = true;
            closeOnClickedOutside = true;
            absorbInputAroundWindow = true;
            forcePause = true;
        }

        public override void DoWindowContents(Rect inRect)
        {
            Text.Font = GameFont.Medium;
            Widgets.Label(new Rect(0f, 0f, inRect.width, 35f), "Set your Zelora Display Name! ~^-^~");
            Text.Font = GameFont.Small;

            float y = 40f;

            // Validation and the counter use the trimmed text computed before this frame's field
            // edit, while the field itself keeps the raw input with its spaces.
            string trimmed = (input ?? "").Trim();
            string error = ValidateName(trimmed);

            if (error != null)
            {
                GUI.color = new Color(1f, 0.4f, 0.4f);
                Widgets.Label(new Rect(0f, y, inRect.width, 24f), error);
                GUI.color = Color.white;
                y += 28f;
            }
            else
            {
                // Without an error line the layout advances 12 instead of 28, so every later row
                // shifts up by 16.
                y += 12f;
            }

            Widgets.Label(new Rect(0f, y, inRect.width, 24f),
                "Shown on Zelora leaderboards and presence boards, etc. (max 20 characters pls). ^-^");
            y += 32f;

            Rect fieldRect = new Rect(0f, y, inRect.width, 32f);
            input = Widgets.TextField(fieldRect, input);
            y += 45f;

            GUI.color = Color.gray;
            Widgets.Label(new Rect(0f, y, inRect.width, 22f), $"Length: {trimmed.Length}/{MaxChars}");
            GUI.color = Color.white;

            float btnY = inRect.height - 40f;
            float btnW = 140f, spacing = 12f;
            // Both buttons are 140 wide and right-aligned: OK ends at the right edge and Cancel
            // ends 12 units to its left.
            Rect cancelRect = new Rect(inRect.width - (btnW * 2f + spacing), btnY, btnW, 35f);
            Rect okRect = new Rect(inRect.width - btnW, btnY, btnW, 35f);

            if (Widgets.ButtonText(cancelRect, "Cancel")) Close();

            bool canSubmit = error == null;
            // With GUI.enabled false the OK button draws disabled and reports no click, so Submit
            // only ever receives a name that passed ValidateName.
            GUI.enabled = canSubmit;
            if (Widgets.ButtonText(okRect, "OK"))
            {
                GUI.enabled = true;
                Submit(trimmed);
            }
            GUI.enabled = true;
        }

        private string ValidateName(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return "Display name cannot be empty.";

            if (s.Length > MaxChars)
                return $"Display name is too long ({s.Length}/{MaxChars}).";

            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Example: "Ab_1 x" passes, while "a.b" stops at the dot; IsLetterOrDigit also
                // admits letters outside ASCII.
                bool ok = char.IsLetterOrDigit(c) || c == ' ' || c == '_' || c == '-';
                if (!ok) return "Only letters, numbers, spaces, _ and - are allowed.";
            }
            return null;
        }

        private void Submit(string name)
        {
            // Read at submit time and captured by the queued action, which runs later.
            string colonyId = DKSession.ColonyId;
            
            LongEventHandler.QueueLongEvent(() =>
            {
                bool ok = JellyDisplayNameSender.PostDisplayName(colonyId, name, out string err);
                // The message waits until the long event has finished, so it is shown after the
                // request has returned.
                LongEventHandler.ExecuteWhenFinished(() =>
                {
                    if (ok)
                        Messages.Message("Zelora display name updated: " + name, MessageTypeDefOf.PositiveEvent, false);
                    else
                        Messages.Message("Failed to update Zelora name: " + err, MessageTypeDefOf.RejectInput, false);
                });
            }, "JellyUpdatingName", false, null, showExtraUIInfo: true);

            Close();
        }
    }
}
