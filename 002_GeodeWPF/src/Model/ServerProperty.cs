/*
 * Forms a tree of title/value nodes, each with a list of child nodes. The two shorter constructors
 * give each node its own empty, mutable child list, so children can be added right away.
 */
using System.Collections.Generic;
using System.Text;
using GeodeWPF.Utils;

namespace GeodeWPF.Model
{
  public class ServerProperty
  {
    public ServerProperty()
      : this(string.Empty, string.Empty, new List<ServerProperty>())
    {
    }

    public ServerProperty(string title, string value)
      : this(title, value, new List<ServerProperty>())
    {
    }

    public ServerProperty(string title, string value, IList<ServerProperty> children)
    {
      this.Title = title;
      this.Value = value;
      this.Children = children;
    }

    public string Title { get; set; }

    public string Value { get; set; }

    public IList<ServerProperty> Children { get; set; }

    /// <summary>
    /// Gives "Title: Value", or the title alone when the value is null or empty; children are not
    /// included.
    /// </summary>
    public override string ToString()
    {
      StringBuilder stringBuilder = new StringBuilder(this.Title);
      if (!string.IsNullOrEmpty(this.Value))
        stringBuilder.Append(": ").Append(this.Value);
      return stringBuilder.ToString();
    }
  }
}
