using System.Runtime.InteropServices;

namespace DallaRen.Installer;

/// <summary>
/// The shell's TaskbarList coclass (CLSID_TaskbarList); creating it gives the ITaskbarList3 the
/// taskbar progress is drawn through.
/// </summary>
[ComImport]
[Guid("56FDF344-FD6D-11D0-958A-006097C9A090")]
[ClassInterface(ClassInterfaceType.None)]
internal class TaskbarListClass
{
}
