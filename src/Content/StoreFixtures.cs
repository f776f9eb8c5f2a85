using Devolution.Multiplayer;
using Devolution.Player;
using UnityEngine;

namespace Devolution.Content
{
    // The store's fixtures: the wall clock over the back wall and the roulette table in the back right corner, clear
    // of the shelves, the walk out to the warehouse and the drive-through window.
    internal static partial class SampleScene
    {
        // Four seven-segment digits (segments a to g in mask bit order) and the clock's three labels.
        static void WallClock()
        {
            var clock = new GameObject("Shop Wall Clock").transform;
            clock.position = new Vector3(0, 2.3f, 4.95f);
            Vector2[] at = { new(0, .2f), new(.1f, .1f), new(.1f, -.1f), new(0, -.2f), new(-.1f, -.1f), new(-.1f, .1f), new(0, 0) };
            var segments = new Renderer[28];
            for (int i = 0; i < 28; i++)
            {
                var segment = at[i % 7];
                var size = segment.x == 0 ? new Vector3(.16f, .03f, .02f) : new Vector3(.03f, .16f, .02f);
                float digit = -.6f + i / 7 * .32f + (i >= 14 ? .12f : 0);
                segments[i] = Box("Segment", clock, new Vector3(digit + segment.x, segment.y, 0), size, false).GetComponent<Renderer>();
            }
            clock.gameObject.AddComponent<ShopWallClock>().Set("segments", segments).Set("meridiem", Label("Meridiem", clock, new Vector3(.85f, .1f, 0)))
                .Set("dayLabel", Label("Day", clock, new Vector3(0, .45f, 0))).Set("quotaLabel", Label("Quota", clock, new Vector3(0, -.45f, 0)));
        }

        // A table with the wheel and ball at its right end, the green tray on the left and the RED, BLACK and GREEN
        // bets along the front edge, all solid so the player's look ray finds them.
        static void Roulette()
        {
            var root = new GameObject("Roulette Table").transform;
            root.position = new Vector3(3, 0, 3.4f);
            Box("Table", root, new Vector3(0, .45f, 0), new Vector3(3, .9f, 2));
            var table = root.gameObject.AddComponent<RouletteTable>();
            table.Wheel = Box("Wheel", root, new Vector3(.8f, .93f, 0), new Vector3(1.5f, .06f, 1.5f), false).transform;
            table.Ball = Box("Ball", root, new Vector3(.8f, .985f, .69f), Vector3.one * .05f, false).transform;
            table.Tray = Box("Tray", root, new Vector3(-.6f, .91f, .2f), new Vector3(1.2f, .02f, 1.4f)).transform;
            table.Tray.gameObject.AddComponent<RouletteTarget>();
            for (int color = 0; color < 3; color++)
                Box(RouletteTable.ColorName(color), root, new Vector3(-1.1f + color * .5f, .91f, -.75f), new Vector3(.45f, .02f, .35f))
                    .AddComponent<RouletteTarget>().Action = color;
            table.ValueLabel = Label("ValueLabel", root, new Vector3(-.6f, 1.35f, .2f));
            table.ResultLabel = Label("ResultLabel", root, new Vector3(.8f, 1.6f, 0));
        }

        static TextMesh Label(string name, Transform parent, Vector3 position)
        {
            var label = new GameObject(name).AddComponent<TextMesh>();
            label.transform.SetParent(parent, false);
            label.transform.localPosition = position;
            label.anchor = TextAnchor.MiddleCenter;
            return label;
        }
    }
}
