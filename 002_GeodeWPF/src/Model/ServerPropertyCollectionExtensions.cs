/*
 * Adds ServerProperty nodes built from server metadata to a collection, skipping anything with
 * nothing to show. The group helpers create a parent node with an empty value and put their
 * entries in its Children. The list and contact helpers drop the parent entirely when no child
 * survives, while the bounds helper adds all four sides whenever it is given bounds.
 */
using System;
using System.Collections.Generic;
using GeodeWPF.Utils;

namespace GeodeWPF.Model
{
  public static class ServerPropertyCollectionExtensions
  {
    public static void AddProperty(this ICollection<ServerProperty> plist, string key, string value) => plist.Add(new ServerProperty(key, value));

    /// <summary>
    /// Null, empty and whitespace-only values are skipped without error.
    /// </summary>
    public static void AddOptionalProperty(this ICollection<ServerProperty> plist, string key, string value)
    {
      if (string.IsNullOrWhiteSpace(value))
        return;
      plist.Add(new ServerProperty(key, value));
    }

    /// <summary>
    /// Each non-blank string becomes a child titled with that string; {"a", " ", "b"} yields a node
    /// with two children, and input that is entirely blank adds nothing.
    /// </summary>
    public static void AddListProperty(this ICollection<ServerProperty> plist, string key, IEnumerable<string> values)
    {
      ServerProperty serverProperty = new ServerProperty(key, string.Empty);
      foreach (string str in values)
      {
        if (!string.IsNullOrWhiteSpace(str))
          serverProperty.Children.Add(new ServerProperty(str, string.Empty));
      }
      if (serverProperty.Children.Count <= 0)
        return;
      plist.Add(serverProperty);
    }

    public static void AddContactProperties(
      this ICollection<ServerProperty> plist,
      ContactInfo contact)
    {
      if (contact == null)
        return;
      ServerProperty serverProperty = new ServerProperty("Contact", string.Empty);
      serverProperty.Children.AddOptionalProperty("Name", contact.PersonName);
      serverProperty.Children.AddOptionalProperty("Position", contact.Position);
      serverProperty.Children.AddOptionalProperty("Organization", contact.Organization);
      // string.Join turns null parts into empty text, so missing fields leave blank lines; when
      // all six parts are null the result is five newlines, which counts as whitespace and is
      // skipped.
      serverProperty.Children.AddOptionalProperty("Address", string.Join("\n", contact.AddressType, contact.Address, contact.City, contact.StateOrProvince, contact.PostalCode, contact.Country));
      serverProperty.Children.AddOptionalProperty("Voice", contact.Voice);
      serverProperty.Children.AddOptionalProperty("Email", contact.Email);
      if (serverProperty.Children.Count <= 0)
        return;
      plist.Add(serverProperty);
    }

    /// <summary>
    /// Adds the South, West, North and East children in that order, each from the side's
    /// ToString().
    /// </summary>
    public static void AddLatLonBoundsProperty(
      this ICollection<ServerProperty> plist,
      string key,
      LatLonBounds bounds)
    {
      if (bounds == null)
        return;
      ServerProperty serverProperty = new ServerProperty(key, string.Empty);
      serverProperty.Children.AddProperty("South", bounds.South.ToString());
      serverProperty.Children.AddProperty("West", bounds.West.ToString());
      serverProperty.Children.AddProperty("North", bounds.North.ToString());
      serverProperty.Children.AddProperty("East", bounds.East.ToString());
      plist.Add(serverProperty);
    }
  }
}
