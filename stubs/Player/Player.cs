// The player: does the part of Unity's player. `mono build/Player.exe [GSPro|AwsomeGolf|VirtualSimulator]`
// starts one program (GSPro from the scene "Init") and applies the lines typed on stdin in the frame loop:
// click NAME, type NAME TEXT, key KEY, toggle NAME on|off, slide NAME VALUE, wait SECONDS, show, quit.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Feeds typed lines to the running program. A background thread queues stdin lines, and the main
/// loop runs one engine frame about every 15 ms, taking at most one line per frame. A wait line
/// only moves back the time when lines are taken again, and frames keep running until that time
/// even after stdin has ended. Apply acts on the named object's components directly and logs any
/// exception instead of stopping the loop.
/// </summary>
public static class Player
{
    public static int Main(string[] args)
    {
        Start(args.Length > 0 ? args[0] : "GSPro");

        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                lines.Add(line);
            }

            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        var clock = Stopwatch.StartNew();
        var resumeAt = 0.0;
        while (!lines.IsCompleted || clock.Elapsed.TotalSeconds < resumeAt)
        {
            Engine.Frame();
            if (clock.Elapsed.TotalSeconds >= resumeAt && lines.TryTake(out var line))
            {
                var parts = line.Trim().Split(new[] { ' ' }, 3);
                if (parts[0] == "quit")
                {
                    break;
                }

                if (parts[0] == "wait")
                {
                    resumeAt = clock.Elapsed.TotalSeconds + double.Parse(parts[1], CultureInfo.InvariantCulture);
                }
                else
                {
                    Apply(parts);
                }
            }

            Thread.Sleep(15);
        }

        Engine.Quit();
        return 0;
    }

    public static void Start(string program)
    {
        Scenes.Register();
        Engine.Start(program, typeof(Player).Assembly.GetName().Version.ToString(3));
        Engine.LoadScene(program == "GSPro" ? "Init" : program);
    }

    public static GameObject Find(string name) => Engine.SceneObjects().LastOrDefault(o => o.name == name);

    public static void Apply(string[] parts)
    {
        var target = parts.Length > 1 ? Find(parts[1]) : null;
        var argument = parts.Length > 2 ? parts[2] : "";
        try
        {
            switch (parts[0])
            {
                case "show":
                    Console.WriteLine(Show());
                    return;
                case "key":
                    Engine.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), parts[1], true));
                    return;
                case "":
                    return;
            }

            if (target == null)
            {
                Console.WriteLine($"No object named '{(parts.Length > 1 ? parts[1] : "")}'");
                return;
            }

            switch (parts[0])
            {
                case "click":
                    EventSystem.current?.SetSelectedGameObject(target);
                    var button = target.GetComponent<Button>();
                    if (button != null && button.enabled && button.interactable)
                    {
                        button.onClick.Invoke();
                    }

                    break;
                case "type":
                    target.GetComponent<TMP_InputField>().text = argument;
                    break;
                case "toggle":
                    target.GetComponent<Toggle>().isOn = argument == "on";
                    break;
                case "slide":
                    target.GetComponent<Slider>().value = float.Parse(argument, CultureInfo.InvariantCulture);
                    break;
                default:
                    Console.WriteLine("Unknown input: " + string.Join(" ", parts));
                    break;
            }
        }
        catch (Exception exception)
        {
            UnityEngine.Debug.LogException(exception);
        }
    }

    // The screen: every active object of the loaded scenes with what it shows, and the selected object.
    public static string Show()
    {
        var screen = new StringBuilder($"== screen {Screen.width}x{Screen.height}, scenes: {string.Join(", ", Engine.LoadedScenes)}\n");
        foreach (var go in Engine.SceneObjects())
        {
            screen.Append(go.name);
            var text = go.GetComponent<TMP_Text>();
            var graphic = go.GetComponent<Graphic>();
            var selectable = go.GetComponent<Selectable>();
            if (selectable != null)
            {
                screen.Append($" [{selectable.GetType().Name}{(selectable.enabled ? "" : " disabled")}{(selectable.interactable ? "" : " not interactable")}]");
            }

            switch (selectable)
            {
                case TMP_InputField input:
                    screen.Append($" input=\"{input.text}\"");
                    break;
                case TMP_Dropdown dropdown:
                    screen.Append($" options=[{string.Join(", ", dropdown.options.Select(o => o.text))}]");
                    break;
                case Toggle toggle:
                    screen.Append(toggle.isOn ? " on" : " off");
                    break;
                case Slider slider:
                    screen.Append($" value={slider.value.ToString(CultureInfo.InvariantCulture)}");
                    break;
            }

            if (text != null)
            {
                screen.Append($" text=\"{text.text.TrimEnd('\n').Replace("\n", "\n    ")}\"");
            }

            if (graphic != null && !(selectable is TMP_Dropdown))
            {
                screen.Append($" color={graphic.color}");
            }

            var rect = go.GetComponent<RectTransform>();
            if (rect != null)
            {
                screen.Append($" size={rect.sizeDelta}");
            }

            screen.AppendLine();
        }

        screen.Append("selected: " + (EventSystem.current?.currentSelectedGameObject?.name ?? "none"));
        return screen.ToString();
    }
}
