/*
 * Represents one attribution entry (text, an optional link target and a still/live visibility) and
 * parses an attribution string into a list of them. Parse walks the string for {...} groups. Text
 * between groups becomes plain entries, and each group becomes a linked entry, split at its last
 * usable comma into target and link text. Equals and GetHashCode both use Text, NavigationUri and
 * Visibility together.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace GeodeWPF.Model
{
  /// <summary>Encapsulates a single text item that will appear in a map's attribution text. Normal text will display off-line, while optional NavigationUri text is navigable in a browser and not available off-line.</summary>
  public class AttributionText : IEquatable<AttributionText>
  {
    /// <summary>
    /// Group 1 takes everything up to the last comma that is followed by a non-comma character, and
    /// group 2 takes the rest; "{a,b,c}" gives "a,b" as the target and "c" as the link text.
    /// </summary>
    private static readonly Regex TextUrlMatcher = new Regex("(.+(?=,[^,])),(.*)");

    public AttributionText(string text)
      : this(text, (string) null, AttributionVisibility.Both)
    {
    }

    public AttributionText(
      string text,
      string navigationUri,
      AttributionVisibility visibility = AttributionVisibility.Both)
    {
      this.Text = text ?? throw new ArgumentNullException("text");
      this.NavigationUri = navigationUri;
      this.Visibility = visibility;
    }

    public static List<AttributionText> Parse(string source)
    {
      List<AttributionText> attributionTextList = new List<AttributionText>();
      if (string.IsNullOrEmpty(source))
        return attributionTextList;
      int plainStart = 0;
      for (int index = 0; index < source.Length; ++index)
      {
        if (source[index] == '{')
        {
          int closeIndex = source.IndexOf('}', index);
          // An unclosed brace has no match, so it stays part of the surrounding plain text.
          if (closeIndex > index)
          {
            if (plainStart < index)
            {
              string text = source.Substring(plainStart, index - plainStart);
              // Only the first entry loses leading spaces; text between groups keeps its spacing,
              // so "Data {x,Src} more" yields "Data ", a link, then " more".
              if (attributionTextList.Count == 0)
                text = text.TrimStart();
              if (text.Length > 0)
                attributionTextList.Add(new AttributionText(text));
            }
            // The match is confined to the group's inner text, so the regex can't see past the
            // closing brace.
            Match match = TextUrlMatcher.Match(source, index + 1, closeIndex - index - 1);
            if (match.Success)
            {
              string uri = match.Groups[1].Value.Trim();
              string linkText = match.Groups[2].Value.Trim();
              // For example, "{ ,Docs}" gives the link text "Docs", which also becomes its own
              // target.
              if (uri.Length == 0)
                uri = linkText;
              if (linkText.Length > 0)
                attributionTextList.Add(new AttributionText(linkText, uri));
            }
            else
            {
              // A group with no usable comma, such as "{site}" or "{a,}", links to its own trimmed
              // text.
              string text = source.Substring(index + 1, closeIndex - index - 1).Trim();
              if (text.Length > 0)
                attributionTextList.Add(new AttributionText(text, text));
            }
            index = closeIndex;
            plainStart = closeIndex + 1;
          }
        }
      }
      if (plainStart < source.Length)
      {
        string text = source.Substring(plainStart).TrimEnd();
        if (text.Length > 0)
          attributionTextList.Add(new AttributionText(text));
      }
      return attributionTextList;
    }

    public string Text { get; }

    public string NavigationUri { get; }

    public bool HasStillVisibility => this.Visibility != AttributionVisibility.LiveOnly;

    public bool HasLiveVisibility => this.Visibility != AttributionVisibility.StillOnly;

    /// <summary>StillOnly, LiveOnly or Both.  If StillOnly, only the still texture will include this AttributionText, and vice-versa, if LiveOnly.  Defaults to Both.</summary>
    public AttributionVisibility Visibility { get; }

    public override bool Equals(object obj) => obj is AttributionText other && this.Equals(other);

    public override int GetHashCode() => (this.Text ?? "").GetHashCode() * 17 + (this.NavigationUri ?? "").GetHashCode() * 7 + this.Visibility.GetHashCode();

    public bool Equals(AttributionText other)
    {
      if (object.ReferenceEquals(this, other))
        return true;
      return other != null && other.Text == this.Text && other.NavigationUri == this.NavigationUri && other.Visibility == this.Visibility;
    }
  }
}
