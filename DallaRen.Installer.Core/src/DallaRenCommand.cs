namespace DallaRen.Installer;

/// <summary>Names the coordinator commands an answer reports by number and by name.</summary>
public enum DallaRenCommand
{
    NativeDeliveryReceipt,
}
