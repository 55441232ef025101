using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;

public static class XExtensions_IsHeader
{
    private static Regex headRx;

    static XExtensions_IsHeader()
    {
        // Matches "h" plus a digit anywhere in the full name, namespace included, ignoring case.
        headRx = new Regex("h\\d", RegexOptions.IgnoreCase); 
    }

    public static bool IsHeader(this XElement element)
    {
        return headRx.IsMatch(element.Name.ToString());
    }

    /// <summary>
    /// Returns 0 for non-headings. Otherwise strips every h or H and parses the rest: "h3" gives 3.
    /// Any other leftover characters make int.Parse throw.
    /// </summary>
    public static int HeaderLevel(this XElement element)
    {
        if (!element.IsHeader()) return 0;
        var header = element.Name.LocalName;
        header = header.Replace("h", "").Replace("H", "");
        return int.Parse(header);
    }
}


public static class XExtensions_RemoveNamespace
{
  /// <summary>
  /// Only element names lose their namespace, together with the default namespace declarations
  /// (xmlns) that would clash with them when saved. Other attribute names are untouched.
  /// </summary>
  public static void RemoveNamespace(this XElement element)
   {
       foreach (XElement child in element.DescendantsAndSelf())
       {    child.Name = child.Name.LocalName; child.SetAttributeValue("xmlns", null);}
   }
}

public static class XExtensions_StyleProperty
{
    
    private static ExCSS.StylesheetParser parser= new ExCSS.StylesheetParser();
    public static string StyleProperty(this XElement element,string property)
   {
       var styleSheet=(string)element.Attribute("style");
       // The inline style is wrapped in a dummy rule so the stylesheet parser accepts it, e.g.
       // "display:none" becomes ".meta{display:none}". Returns the first matching declaration's
       // term, or null.
       var style= parser.Parse(".meta{"+styleSheet+"}");

        var sProperty= style.StyleRules.SelectMany(r=> r.Style ).Where(r=>r.Name==property).FirstOrDefault();
        if(sProperty==null){return null;}
        return sProperty.Value;
    }
}

public static class XExtensions_AbsoluteXPath
{
    /// <summary>
    /// Local names only. The root is written without an index, every other step with its
    /// position among same-named siblings, e.g. "/html/body[1]/p[2]".
    /// </summary>
    public static string AbsoluteXPath(this XElement element)
    {
        if (element.Parent == null) return "/" + element.Name.LocalName;
        int index = element.ElementsBeforeSelf().Count(sibling => sibling.Name == element.Name) + 1;
        return element.Parent.AbsoluteXPath() + "/" + element.Name.LocalName + "[" + index + "]";
    }
}
