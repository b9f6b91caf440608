// The player's scenes: what the Unity editor's scenes hold, built by code (the scenes are not written).
// Each scene script gets an object; each of its serialized fields gets an object named after the field,
// or the scene's script of that type where there is one; the scene-wired events are added here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Velsalio.Services;
using Object = UnityEngine.Object;

/// <summary>
/// Each registered builder creates all of its script objects before filling any field, so a field
/// can point at a script listed after its own. Fields that are already set are kept, and plain
/// Unity assets are made through their non-public constructor. The GSPro and UserReporting builders
/// then hide popups and hook up buttons and the slider by hand.
/// </summary>
public static class Scenes
{
    public static void Register()
    {
        Engine.RegisterScene("Init", () => Build(null, typeof(Initializer)));
        Engine.RegisterScene("GSPro", () =>
        {
            var roots = Build("consolText", typeof(GSProManager), typeof(GSProConnector), typeof(DRANOFENConnector), typeof(AudioPlayer),
                typeof(VersionChecker), typeof(ServerLogger), typeof(OpenUserReport), typeof(ShotGenerator), typeof(TextScrollVeiwAutoSizer), typeof(EventSystem));
            var report = roots.OfType<OpenUserReport>().Single();
            new GameObject("reportButton").AddComponent<Button>().onClick.AddListener(report.OpenUserReportScene);
            var audio = roots.OfType<AudioPlayer>().Single();
            ((Slider)Get(audio, "ballReadySoundSlider")).onValueChanged.AddListener(audio.SetVolume);
        });
        Engine.RegisterScene("UserReporting", () =>
        {
            var manager = (UserReportingManager)Build(null, typeof(UserReportingManager), typeof(TabNavigator))[0];
            foreach (var popup in new[] { "blackImage", "successPopup", "errorPopup" })
            {
                ((GameObject)Get(manager, popup)).SetActive(false);
            }

            new GameObject("submitButton").AddComponent<Button>().onClick.AddListener(manager.Submit);
            new GameObject("cancelButton").AddComponent<Button>().onClick.AddListener(manager.Cancel);
        });
        Engine.RegisterScene("AwsomeGolf", () => Build("consolText", typeof(AwsomeGolfManager), typeof(AwsomeGolfTester), typeof(TextScrollVeiwAutoSizer), typeof(EventSystem)));
        Engine.RegisterScene("VirtualSimulator", () => Build("_console", typeof(VirtualSimulatorManager), typeof(TabNavigator), typeof(TextScrollVeiwAutoSizer), typeof(EventSystem)));
    }

    // The first script's console text is the one TextScrollVeiwAutoSizer sizes.
    private static List<Component> Build(string console, params Type[] types)
    {
        var roots = types.Select(type => new GameObject(type.Name).AddComponent(type)).ToList();
        foreach (var root in roots)
        {
            if (root is TextScrollVeiwAutoSizer)
            {
                Field(root, "_text").SetValue(root, Get(roots[0], console));
            }

            foreach (var field in SerializedFields(root.GetType()).Where(f => f.GetValue(root) == null))
            {
                var type = field.FieldType;
                if (type == typeof(GameObject))
                {
                    field.SetValue(root, new GameObject(field.Name));
                }
                else if (typeof(Component).IsAssignableFrom(type))
                {
                    field.SetValue(root, roots.FirstOrDefault(type.IsInstanceOfType) ?? new GameObject(field.Name).AddComponent(type));
                }
                else if (typeof(Object).IsAssignableFrom(type))
                {
                    var asset = (Object)Activator.CreateInstance(type, true);
                    asset.name = field.Name;
                    field.SetValue(root, asset);
                }
            }
        }

        return roots;
    }

    private static IEnumerable<FieldInfo> SerializedFields(Type type)
    {
        for (; type != typeof(MonoBehaviour); type = type.BaseType)
        {
            foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (field.IsPublic || field.IsDefined(typeof(SerializeField)))
                {
                    yield return field;
                }
            }
        }
    }

    private static FieldInfo Field(object target, string name) => target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    public static object Get(object target, string name) => Field(target, name).GetValue(target);
}
