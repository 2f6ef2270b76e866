using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Melbedor.Client.View.Ugui.Framework;

/// <summary>
/// A pooled set of invisible hit-area <see cref="Button"/>s. The handler receives the clicked entry's code.
/// </summary>
public sealed class UiHits
{
    /// <summary>
    /// The handler reads each slot's current code at click time, so reusing a button with a new
    /// code needs no re-wiring.
    /// </summary>
    public UiHits(Transform parent, string name, Action<int> handler)
    {
        _parent = UiPlace.Child(parent, name);
        _handler = handler;
    }

    /// <summary>Starts a new set: the buttons handed out so far in this set are free to reuse.</summary>
    public void Begin() => _used = 0;

    /// <summary>Positions the next button of this set over <paramref name="rect"/> and arms it with <paramref name="code"/>.</summary>
    public void Add(Rect rect, int code)
    {
        // The pool grows only when every pooled button is already in use this set, and it never
        // shrinks.
        if (_used == _buttons.Count)
        {
            var index = _buttons.Count;
            // The closure captures the slot index rather than the code.
            _buttons.Add(UiControls.HitArea(_parent, "Hit" + index, () => _handler(_codes[index])));
            _codes.Add(0);
        }

        var button = _buttons[_used];
        _codes[_used] = code;
        _used++;
        UiPlace.At((RectTransform)button.transform, rect);
        if (!button.gameObject.activeSelf)
            button.gameObject.SetActive(true);
    }

    /// <summary>Parks the buttons this set did not use.</summary>
    public void End()
    {
        // Spare buttons are only deactivated, never destroyed; a later Add reactivates them.
        for (var index = _used; index < _buttons.Count; index++)
            if (_buttons[index].gameObject.activeSelf)
                _buttons[index].gameObject.SetActive(false);
    }

    private readonly RectTransform _parent;
    private readonly Action<int> _handler;
    private readonly List<Button> _buttons = new();
    private readonly List<int> _codes = new();
    private int _used;
}
