using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Calsato.Storehouse;

// One storage kind: its piece, its container size, its settings and what it accepts.
internal sealed class Kind
{
    /// <summary>
    /// The English name; log lines and failure entries use it.
    /// </summary>
    public string Title = null!;
    public string Prefab = null!;
    // The language key; Title is the English name.
    public string Token = null!;
    public string Base = null!;
    public string? Section;
    public string DefaultRecipe = null!;
    public string DefaultStation = null!;
    public string? DefaultAccepts;
    public string? FilterLabel;

    // The name shown for the piece; Title when not set.
    public string? Shown;
    public HashSet<string>? Never;
    public string? NeverWhy;
    public string? Desc;
    public string? Slug;
    public string? Piece;
    public string[]? Rounds;
    public bool Display;
    public bool Mirror;
    public bool Heap;
    public bool Homes;
    public Action<GameObject>? Dress;

    // Planks set this kind's height; the width then comes from the slots-per-plank setting.
    public int Planks;
    public int DefaultRows;
    public Placement Placement;

    public ConfigEntry<int>? Rows;
    public ConfigEntry<float>? ItemSize;
    public ConfigEntry<Color>? GlassColour;
    public ConfigEntry<string>? Model;
    public ConfigEntry<string>? Recipe;
    public ConfigEntry<string>? Station;
    public ConfigEntry<string>? Accepts;

    public Action<GameObject, Container> Build = null!;
    public Func<ItemDrop.ItemData, bool> Rule = null!;
    public Filter Filter = null!;
    /// <summary>
    /// 0 means no set width; Width then falls back to 8.
    /// </summary>
    public int Columns;

    // The shown name read aloud: a part after a comma comes first.
    public string Spoken
    {
        get
        {
            string text = Shown ?? Title;
            int comma = text.IndexOf(", ", StringComparison.Ordinal);
            // Example: "Strongbox, Hauler's" becomes "Hauler's Strongbox". A comma at the very
            // start is left as it is.
            return comma > 0 ? text.Substring(comma + 2) + " " + text.Substring(0, comma) : text;
        }
    }

    public int Width => Planks > 0 ? Settings.SlotsPerPlank.Value : (Columns > 0 ? Columns : Kinds.Columns);
    /// <summary>
    /// Planks win over everything else. Without them the Rows setting is used, then TypedSlots.Rows
    /// for this width, and DefaultRows only when that gives null.
    /// </summary>
    public int Height => Planks > 0 ? Planks : (Rows != null ? Rows.Value : (TypedSlots.Rows(this, Width) ?? DefaultRows));
}
