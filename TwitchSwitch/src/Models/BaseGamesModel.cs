/*
 * Game entry whose category, application and box-art setters raise change notification for
 * binding. Executables holds a list of win32 names.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System;
using System.Text.Json.Serialization;
using Twitch_Switch.ViewModels;

namespace Twitch_Switch.Models;

public class BaseGamesModel : BaseViewModel, IEquatable<BaseGamesModel>, IBaseGamesModel
{
    private string? _category;
    private string? _application;
    private string? _boxArtUrl;

    public string? category
    { get { return _category; } set { _category = value; Notify(nameof(category)); } }
    public string? application
    { get { return _application; } set { _application = value; Notify(nameof(application)); } }
    public string? boxArtUrl
    { get { return _boxArtUrl; } set { _boxArtUrl = value; Notify(nameof(boxArtUrl)); } }
    public Executables? executables { get; set; }

    /// <summary>
    /// Only application is compared, so two entries with different category or art still count as
    /// equal. A null other gives false.
    /// </summary>
    public bool Equals(BaseGamesModel other)
    {
        if (other is null)
        {
            return false;
        }
        return this.application == other.application;
    }

    /// <summary>
    /// Returns category, so a list shown without a template displays the category name.
    /// </summary>
    public override string? ToString()
    {
        return this.category;
    }
}

public class Executables
{
    public List<string>? win32 { get; set; }
}
