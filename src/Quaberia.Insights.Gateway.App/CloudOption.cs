namespace Quaberia.Insights.Gateway.App;

/// <summary>One selectable cloud (or, with a null origin, the machine on
///   this box).</summary>
internal sealed record CloudOption(string Name, string? BaseUrl)
{
   /// <summary>
   /// Pickers show this text, so the name is what lists display.
   /// </summary>
   public override string ToString() => Name;
}
