/*
 * Drives a four-digit seven-segment wall clock and its text labels from the shared shop day. When
 * not playing, or with no world, it falls back to opening-time and first-day defaults, so the face
 * also renders in the editor. Update repaints only when the minute, day number or phase changes.
 */
using Devolution.CarMechanic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Devolution.Multiplayer
{
    /// <summary>Map-owned shop wall clock: seven-segment minutes plus a live day label.</summary>
    [ExecuteAlways]
    public sealed class ShopWallClock : MonoBehaviour
    {
        /// <summary>
        /// Expects 28 renderers, seven per digit in digit order; any other count leaves the
        /// segments untouched.
        /// </summary>
        [SerializeField] private Renderer[] segments;
        [SerializeField] private TextMesh meridiem, dayLabel, quotaLabel;
        private MaterialPropertyBlock colors;
        /// <summary>
        /// One 7-bit segment mask for each decimal digit 0 to 9, indexed by the digit.
        /// </summary>
        private static readonly int[] Masks = { 0x3F, 0x06, 0x5B, 0x4F, 0x66, 0x6D, 0x7D, 0x07, 0x7F, 0x6F };

        /// <summary>
        /// Resetting the cache forces a full redraw whenever the component is enabled.
        /// </summary>
        private void OnEnable() { lastMinute = lastDay = lastPhase = -1; }

        private int lastMinute = -1;
        private int lastDay = -1;
        private int lastPhase = -1;

        private void Update()
        {
            ShopDay day = Application.isPlaying && WorldSync.Instance != null ? WorldSync.Instance.Day : null;
            int minute = day != null ? day.MinuteOfDay : ShopDay.OpeningMinute;
            int number = day != null ? day.DisplayDayNumber : 1;
            int phase = day != null ? (byte)day.Phase : 0;
            int closing = day != null ? day.CurrentClosingMinute : ShopDay.FirstDayClosingMinute;
            if (minute == lastMinute && number == lastDay && phase == lastPhase) return;
            lastMinute = minute; lastDay = number; lastPhase = phase;

            // Converts 24-hour minutes to a 12-hour hour; for example, 780 gives (13+11)%12+1 = 1,
            // and 0 gives 12.
            int hour = (minute / 60 + 11) % 12 + 1;
            int[] digits = {
                hour / 10,
                hour % 10,
                minute % 60 / 10,
                minute % 10
            };

            colors ??= new MaterialPropertyBlock();
            // The final hour before closing turns the display orange; for example, with closing at
            // 900 it turns at minute 840.
            Color bright = minute >= closing - 60
                ? new Color(1f, 0.38f, 0.12f)
                : new Color(0.35f, 1f, 0.72f);

            if (segments != null && segments.Length == 28)
                for (int i = 0; i < segments.Length; ++i)
                {
                    // Segment i belongs to digit i/7 and lights when bit i%7 of that digit's mask
                    // is set; for example, i = 9 reads bit 2 of the second digit.
                    Color color = (Masks[digits[i / 7]] & 1 << i % 7) != 0
                        ? bright : new Color(0.04f, 0.12f, 0.10f);
                    // Sets both the _BaseColor and _Color properties so that materials using
                    // either name receive the colour.
                    colors.SetColor("_BaseColor", color);
                    colors.SetColor("_Color", color);
                    segments[i].SetPropertyBlock(colors);
                }
            if (meridiem != null) { meridiem.text = minute < 720 ? "AM" : "PM"; meridiem.color = bright; }

            // The hours text depends only on whether closing equals the first-day closing minute.
            string hours = closing == ShopDay.FirstDayClosingMinute ? "8 AM - 1 PM" : "8 AM - 3 PM";
            if (dayLabel != null) dayLabel.text = $"DAY {number:00}  /  {(minute >= closing ? "CLOSED" : hours)}";
            if (quotaLabel != null) quotaLabel.text = day != null && day.Phase == ShopDay.DayPhase.Paid
                ? "QUOTA PAID" : $"QUOTA  ${(day?.Quota ?? ShopDay.FirstDayQuota)}";
        }
    }
}
