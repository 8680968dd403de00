namespace DallaRen.Installer;

/// <summary>
/// What the close dialog must say and offer, so the window's close flow and its audits share one
/// answer. OfferCancel puts "cancel installation" first; MinimizeOnly means quitting would strand
/// a Windows change; DiscardsExport warns that a running diagnostics export is lost.
/// </summary>
public sealed record CloseDecision(string NoticeKey, bool OfferCancel, bool MinimizeOnly, bool DiscardsExport);
