namespace DallaRen.Installer;

/// <summary>A module row's result mark, kept on the mark so an audit can tell which row asks for action.</summary>
public sealed record ResultItem(string Text, ResultItemStyle Style);
