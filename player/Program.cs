// The example host: does what Unity's player does for the game, and no more. It hands the content to the engine
// stand-in, starts the player loop with SampleScene, turns lines of standard input into input and prints the screen.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        string Option(string name, string fallback)
        {
            int at = Array.IndexOf(args, name);
            return at >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;
        }
        var settings = new HostSettings
        {
            CloudProjectId = Option("--cloud-project", ""),
            PlayerPrefsPath = Option("--prefs", Path.Combine(Environment.CurrentDirectory, "playerprefs.txt")),
        };
        Host.Start(Devolution.Content.GameContent.Create(), "SampleScene", settings);
        Host.Frames(2);
        PrintScreen();
        string line;
        while (Host.Running && (line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line[..space], rest = space < 0 ? "" : line[(space + 1)..].Trim();
            var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            float Number(int index, float fallback) => words.Length > index ? float.Parse(words[index], CultureInfo.InvariantCulture) : fallback;
            bool done = true;
            switch (verb)
            {
                case "click": done = Host.Click(rest); break;
                case "type":
                    int equals = rest.IndexOf('=');
                    done = equals > 0 && Host.Type(rest[..equals], rest[(equals + 1)..]);
                    break;
                case "slide": done = Host.Slide((int)Number(0, 0), Number(1, 0)); break;
                case "press":
                    // Keys joined with '+' are held together: press leftShift+w 2.
                    var keys = words[0].Split('+');
                    foreach (var key in keys) Host.Press(key);
                    Host.Run(Number(1, Host.FrameTime));
                    foreach (var key in keys) Host.Release(key);
                    break;
                case "tap": Host.Tap(words[0]); break;
                case "mouse": Host.MoveMouse(Number(0, 0), Number(1, 0)); break;
                case "scroll": Host.Scroll(Number(0, 0)); break;
                case "wait": Host.Run(Number(0, 1)); break;
                case "screen": PrintScreen(); continue;
                case "world": PrintWorld(); continue;
                case "log": foreach (var entry in Host.Log) Console.WriteLine(entry); continue;
                case "quit": Host.Stop(); return 0;
                default: Console.WriteLine($"? unknown input '{verb}': click, type, slide, press, tap, mouse, scroll, wait, screen, world, log, quit"); continue;
            }
            if (!done) Console.WriteLine($"? nothing on screen takes '{line}'");
            Host.Frame();
            PrintScreen();
        }
        Host.Stop();
        return 0;
    }

    static void PrintScreen()
    {
        Console.WriteLine("--- screen ---");
        string letters = "";
        var row = new Rect();
        // A drawn texture prints by its name; unnamed ones and the engine's plain white fill are left out.
        foreach (var control in Host.Screen.Where(c => c.Text.Length > 0 && !(c.Kind == "Texture" && c.Text == Texture2D.whiteTexture.name)))
        {
            // Text drawn a letter at a time, each letter right after the last (the wordmark), prints as one line.
            bool letter = control.Kind == "Label" && control.Text.Length == 1;
            bool next = control.Rect.x > row.x && control.Rect.x <= row.xMax + 1 && Math.Abs(control.Rect.y - row.y) < row.height;
            if (letters.Length > 0 && !(letter && next)) { Console.WriteLine("[Label] " + letters); letters = ""; }
            if (letter) { letters += control.Text; row = control.Rect; continue; }
            Console.WriteLine($"[{control.Kind}{(control.Enabled ? "" : ", disabled")}{(control.Name.Length > 0 ? " " + control.Name : "")}] {control.Text.Replace("\n", " / ")}");
        }
        if (letters.Length > 0) Console.WriteLine("[Label] " + letters);
    }

    // What a player reads in the world: the rendered TextMesh texts within 10 m of the camera, nearest first.
    static void PrintWorld()
    {
        Console.WriteLine("--- world ---");
        var camera = Camera.main;
        if (camera == null) return;
        var eye = camera.transform.position;
        foreach (var text in UnityEngine.Object.FindObjectsByType<TextMesh>(FindObjectsSortMode.None)
            .Where(t => t.GetComponent<Renderer>() is { enabled: true, forceRenderingOff: false } && Vector3.Distance(t.transform.position, eye) <= 10f)
            .OrderBy(t => Vector3.Distance(t.transform.position, eye)))
            Console.WriteLine("[Text] " + text.text.Replace("\n", " / "));
    }
}
