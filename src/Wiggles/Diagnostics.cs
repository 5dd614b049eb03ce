using System.Linq;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using MelonLoader;
using UnityEngine;

namespace Wiggles;

// Collects problems in one place and shows them three ways: a log warning, a popup panel for the
// serious ones, and a "Problems" page in BoneMenu. Crashes while loading are CrashGuard's job.
internal static class Diagnostics
{
    private static readonly System.Collections.Generic.List<(string Where, string What)> _problems = new();
    private static readonly System.Collections.Generic.HashSet<string> _seen = new();
    private static bool _shownThisLevel;
    private static bool _pendingShow;
    private static float _hideAt;
    private static GameObject _panel;
    private static Texture2D _tex;
    private static Page _page;
    private const int W = 640;
    private const int H = 300;
    internal static readonly System.Version MinBoneLib = new(3, 2, 0);

    internal static int Count => _problems.Count;

    // One entry per distinct problem (stable file names keep repeats collapsed anyway)
    internal static void Report(string where, string what)
    {
        var key = where + "|" + what;
        // The key pairs place and text, so the same message from two places is listed twice, but
        // an exact repeat is ignored.
        if (!_seen.Add(key))
            return;
        _problems.Add((where, what));
        IxvaVel.Log?.Warning("PROBLEM [" + where + "] " + what);
        // Reports made mid-level can still pop up, but only once per level, because of
        // _shownThisLevel.
        if (Severe(where, what))
            _pendingShow = true;
        RefreshPage();
    }

    // Found while the mod starts (before any level): BoneLib too old
    internal static void CheckStartup(MelonMod self)
    {
        try
        {
            var bone = MelonBase.RegisteredMelons.FirstOrDefault(m => m.Info.Name == "BoneLib");
            // Drops any "-suffix" before parsing, so "3.1.0-beta" compares as 3.1.0; a version
            // that doesn't parse is not reported.
            if (bone != null && System.Version.TryParse(bone.Info.Version.Split('-')[0], out var v) && v < MinBoneLib)
                Report("BoneLib", $"BoneLib {bone.Info.Version} is too old. Install BoneLib {MinBoneLib}+ (bonelib-BoneLib on Thunderstore).");
        }
        catch { /* checks only */ }
    }

    // The log warning catches everything; the popup is reserved for things the player should know
    // about even without opening the menu
    private static bool Severe(string where, string what) =>
        where == "Safe Mode" || what.IndexOf("stays off", System.StringComparison.OrdinalIgnoreCase) >= 0;

    // Real Head exists and BoneMenu can spawn; the popup waits for this point
    internal static void OnLevelLoaded()
    {
        _shownThisLevel = false;
        if (_problems.Any(p => Severe(p.Where, p.What)))
            _pendingShow = true;
    }

    internal static void Update()
    {
        if (_panel != null)
        {
            var head = BoneLib.Player.Head;
            if (head == null || Time.realtimeSinceStartup > _hideAt)
            {
                Object.Destroy(_panel);
                _panel = null;
            }
            else
            {
                var flat = Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized;
                // When looking straight up or down the flattened forward is near zero and can't be
                // normalized, so world forward is used.
                if (flat.sqrMagnitude < 0.01f) flat = Vector3.forward;
                var target = head.position + flat * 1.3f;
                // Ease toward the spot in front of the head
                var f = Mathf.Min(1f, Time.unscaledDeltaTime * 4f);
                _panel.transform.position = Vector3.Lerp(_panel.transform.position, target, f);
                _panel.transform.rotation = Quaternion.Slerp(_panel.transform.rotation, Quaternion.LookRotation(flat), f);
            }
        }
        // At most one automatic popup per level; the menu button clears _shownThisLevel to allow
        // another.
        if (!_pendingShow || _shownThisLevel || _problems.Count == 0)
            return;
        var headT = BoneLib.Player.Head;
        if (headT == null)
            return;
        _pendingShow = false;
        _shownThisLevel = true;
        try { ShowPanel(headT); }
        catch (System.Exception e) { IxvaVel.Log?.Warning("Problem panel failed: " + e.Message); }
        try
        {
            Notifier.Send(new Notification
            {
                Title = "Timeline Colliders: problem found",
                Message = string.Join("\n", _problems.Take(3).Select(p => p.What)),
                PopupLength = 10f,
                ShowTitleOnPopup = true
            });
        }
        catch { /* notifications are a bonus */ }
    }

    // Bitmap panel drawn with the AC-130 pixel font
    private static void ShowPanel(Transform head)
    {
        var px = new Color32[W * H];
        var bg = new Color32(20, 6, 6, 235);
        var red = new Color32(255, 70, 60, 255);
        var line = new Color32(240, 240, 240, 255);
        var dim = new Color32(170, 170, 170, 255);
        for (var i = 0; i < px.Length; i++) px[i] = bg;
        AC130.PixelFont.Rect(px, W, H, 0, 0, W, H, red);
        AC130.PixelFont.Rect(px, W, H, 1, 1, W - 2, H - 2, red);
        AC130.PixelFont.DrawCentered(px, W, H, "Timeline Colliders".ToUpperInvariant() + " - PROBLEM FOUND", 10, 3, red);
        var y = 44;
        foreach (var p in _problems)
        {
            foreach (var seg in Wrap("[" + p.Where.ToUpperInvariant() + "] " + p.What.ToUpperInvariant(), 50))
            {
                // Keeps text above the footer drawn at row 282; any extra problems are only shown
                // on the BoneMenu page.
                if (y > 270) break;
                AC130.PixelFont.Draw(px, W, H, seg, 12, y, 2, line, true);
                y += 18;
            }
            y += 6;
        }
        AC130.PixelFont.DrawCentered(px, W, H, "FULL LIST: BONEMENU > " + "Timeline Colliders".ToUpperInvariant() + " > PROBLEMS", 282, 1, dim);
        // Pixel rows are top-down, Unity textures bottom-up: flip into the texture
        var flipped = new Color32[px.Length];
        for (var y0 = 0; y0 < H; y0++)
            System.Array.Copy(px, y0 * W, flipped, (H - 1 - y0) * W, W);
        if (_tex == null)
        {
            // The texture is made once and reused; the DontUnloadUnusedAsset flag keeps it alive
            // across scene unloads.
            _tex = new Texture2D(W, H, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            _tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        }
        _tex.SetPixels32(flipped);
        _tex.Apply(false, false);

        if (_panel != null)
            Object.Destroy(_panel);
        _panel = GameObject.CreatePrimitive(PrimitiveType.Quad);
        _panel.name = "IxvaVel_Problems";
        // The collider is removed so the panel cannot block or push the player or objects.
        Object.Destroy(_panel.GetComponent<Collider>());
        Object.DontDestroyOnLoad(_panel);
        // 1.2 by 0.5625 is roughly the 640x300 aspect ratio (2.13).
        _panel.transform.localScale = new Vector3(1.2f, 0.5625f, 1f);
        var flat = Vector3.ProjectOnPlane(head.forward, Vector3.up).normalized;
        if (flat.sqrMagnitude < 0.01f) flat = Vector3.forward;
        _panel.transform.SetPositionAndRotation(head.position + flat * 1.3f, Quaternion.LookRotation(flat));
        // Tries several shaders in turn because which ones exist depends on the render pipeline.
        var shader = Shader.Find("UI/Default") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Unlit");
        var mat = new Material(shader) { renderQueue = (int)UnityEngine.Rendering.RenderQueue.Overlay };
        if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", _tex);
        if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", _tex);
        var mr = _panel.GetComponent<MeshRenderer>();
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _hideAt = Time.realtimeSinceStartup + 20f;
    }

    // Break a line at spaces so no line is longer than the given width
    private static System.Collections.Generic.IEnumerable<string> Wrap(string text, int width)
    {
        var words = text.Split(' ');
        var cur = "";
        foreach (var word in words)
        {
            // A single word longer than the width is still returned whole on its own line.
            if (cur.Length + word.Length + 1 > width && cur.Length > 0)
            {
                yield return cur;
                cur = "";
            }
            cur = cur.Length == 0 ? word : cur + " " + word;
        }
        if (cur.Length > 0)
            yield return cur;
    }

    // "Problems" page at the bottom of the mod folder with one button per problem and a re-show button
    internal static void CreatePage(Page parent)
    {
        try
        {
            _page = parent.CreatePage("Problems", new Color(1f, 0.3f, 0.3f));
            RefreshPage();
        }
        catch { /* menu is optional */ }
    }

    private static void RefreshPage()
    {
        if (_page == null)
            return;
        try
        {
            // Rebuilt from scratch on every report, so the buttons always match _problems in
            // order.
            _page.RemoveAll();
            if (_problems.Count == 0)
            {
                _page.CreateFunction("No problems found", Color.green, () => {});
                return;
            }
            foreach (var p in _problems)
                _page.CreateFunction("[" + p.Where + "] " + p.What, new Color(1f, 0.6f, 0.6f), () => {});
            _page.CreateFunction("Show problem panel again", Color.yellow, () => { _shownThisLevel = false; _pendingShow = true; });
        }
        catch { /* menu is optional */ }
    }
}
