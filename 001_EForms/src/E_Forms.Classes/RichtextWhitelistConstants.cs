namespace E_Forms.Classes
{
    /// <summary>
    /// The HTML a rich text field keeps when a submission is saved: the tags and attributes the rich text editor writes.
    /// Everything else is escaped by the sanitizer (<see cref="FormDataProcessor.GetHtmlSanitizer"/>).
    /// </summary>
    public static class RichtextWhitelistConstants
    {
        public static readonly string[] AllowedTags =
        {
            "a", "b", "blockquote", "br", "caption", "code", "del", "div", "em", "font", "h1", "h2", "h3", "h4", "h5", "h6",
            "hr", "i", "img", "ins", "li", "ol", "p", "pre", "s", "span", "strike", "strong", "sub", "sup",
            "table", "tbody", "td", "tfoot", "th", "thead", "tr", "u", "ul"
        };

        public static readonly string[] AllowedAttributes =
        {
            "align", "alt", "border", "cellpadding", "cellspacing", "class", "color", "colspan", "dir", "face", "height",
            "href", "lang", "rel", "rowspan", "scope", "size", "src", "style", "target", "title", "valign", "width"
        };
    }
}
