/*
 * Declares late-bound COM dispatch interfaces for the Windows Script Host shell object, so code
 * can create a shortcut object from a link path, set its target, arguments, working directory and
 * icon, and save it.
 */
using System;
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    [ComImport, Guid("41904400-BE18-11D3-A28B-00104BD35090")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    interface IWshShell3
    {
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object CreateShortcut(string pathLink);
    }

    [ComImport, Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    interface IWshShortcut
    {
        string TargetPath { get; set; }
        string Arguments { get; set; }
        string WorkingDirectory { get; set; }
        string IconLocation { get; set; }
        void Save();
    }
}
