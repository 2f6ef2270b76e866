using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Melbedor.Client.View.Framework;

namespace Melbedor.Client.View.Ugui.Framework;

/// <summary>
/// The UGUI root: one screen-space overlay canvas per <see cref="UiLayer"/>, created once and left alive, plus its own
/// EventSystem. Each canvas's raycaster yields to the IMGUI pointer.
/// </summary>
public sealed class UiRoot
{
    public UiRoot(Transform parent)
    {
        _host = new GameObject("Melbedor Ugui");
        _host.transform.SetParent(parent, false);
        // The EventSystem sits under the host, so it goes when the host does.
        new GameObject("EventSystem", typeof(EventSystem), typeof(StandaloneInputModule)).transform.SetParent(_host.transform, false);
        // Canvases are indexed by (int)layer, so UiLayer values must run 0..n-1 without gaps.
        var layers = (UiLayer[])Enum.GetValues(typeof(UiLayer));
        _canvases = new Canvas[layers.Length];
        foreach (var layer in layers)
        {
            // Pixel-perfect snapping is off: rects are placed in whole GUI units already.
            var go = new GameObject($"Canvas {layer}", typeof(RectTransform));
            go.transform.SetParent(_host.transform, false);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Orders are spaced by 10, so a higher UiLayer value draws above a lower one.
            canvas.sortingOrder = (int)layer * 10;
            canvas.pixelPerfect = false;
            go.AddComponent<ImguiAwareRaycaster>();
            _canvases[(int)layer] = canvas;
        }
        UiText.WarmUp();
        // _factor starts at -1, so this first Tick applies the current factor.
        Tick();
    }

    /// <summary>The root transform of a layer's canvas.</summary>
    public Transform Layer(UiLayer layer)
    {
        return _canvases[(int)layer].transform;
    }

    /// <summary>
    /// Follows <see cref="UiScale.Factor"/>, so the canvases match the GUI pixels the IMGUI layers draw in.
    /// </summary>
    public void Tick()
    {
        var factor = UiScale.Factor;
        // Near-equal factors are skipped, so calling Tick every frame writes nothing while the
        // scale holds.
        if (Mathf.Approximately(factor, _factor))
            return;
        _factor = factor;
        foreach (var canvas in _canvases)
            canvas.scaleFactor = factor;
    }

    /// <summary>Shows or hides every canvas.</summary>
    public void SetVisible(bool visible)
    {
        // Only changes made through this method are tracked; the enabled flags are not read back
        // from the canvases.
        if (visible == _visible)
            return;
        _visible = visible;
        foreach (var canvas in _canvases)
            canvas.enabled = visible;
    }

    private readonly Canvas[] _canvases;
    private readonly GameObject _host;
    private float _factor = -1;
    private bool _visible = true;
}
