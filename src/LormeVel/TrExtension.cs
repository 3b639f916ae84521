/*
 * Lets XAML show a translated text chosen by key; a key with no entry is shown as it is.
 */
using System;
using System.Windows.Markup;

namespace LormeVel;

/// <summary>Text per Schlüssel aus der eingebetteten Übersetzungstabelle</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TrExtension(string key) : MarkupExtension
{
    public string Key { get; set; } = key;

    /// <summary>
    /// Until L.Initialize has loaded the tables, every key comes back unchanged.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => L.ByKey(Key);
}
