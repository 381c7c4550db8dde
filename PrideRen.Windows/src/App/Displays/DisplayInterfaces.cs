/*
 * Declares the contracts the display code calls through: native handle lookup, opening and closing
 * of file handles, display-configuration query and apply, and scheduling of actions and timers.
 * Only interfaces are declared here, and the two empty structs only give the handle lookups a type
 * for their out values.
 */
using System;
using System.Collections.Generic;
using Brightness.Backends;
using Microsoft.Win32.SafeHandles;

namespace App.Displays
{
    internal interface INativeHandleProvider
    {
        uint HandleFlags { get; }
        nint CurrentHandle();
        nint ParentHandle();
        nint ThreadHandle();
        IReadOnlyList<nint> GetHandles();
        bool IsValidHandle(nint handle);
        bool TryGetHandleFlags(nint handle, out uint flags);
        bool TryGetHandleInfo(uint id, out HandleInfo info);
        bool TryGetHandleByName(string name, out NamedHandle handle);
    }

    /// <summary>Handle details; nothing reads their contents yet.</summary>
    internal readonly struct HandleInfo
    {
    }

    internal readonly struct NamedHandle
    {
    }

    internal interface IFileHandleOpener
    {
        int HandleCount { get; }
        SafeFileHandle OpenFile(string path);
        bool TryCloseFile(SafeFileHandle handle);
        bool ValidateFile(SafeFileHandle handle);
    }

    internal interface IDeviceEnumerator
    {
        DisplayConfiguration QueryDisplayConfig(uint flags);
        /// <summary>
        /// The nullable return lets an implementation report that a path has no source name without
        /// throwing; GetTargetName below works the same way.
        /// </summary>
        DISPLAYCONFIG_SOURCE_DEVICE_NAME? GetSourceName(DisplayPath path);
        DISPLAYCONFIG_TARGET_DEVICE_NAME? GetTargetName(DisplayPath path);
        /// <summary>
        /// This overload takes a mode array beside the paths, while the next overload takes paths
        /// only; both return an int status code.
        /// </summary>
        int SetDisplayConfig(DisplayPath[] paths, DISPLAYCONFIG_MODE_INFO[] modes, uint flags);
        int SetDisplayConfig(DisplayPath[] paths, uint flags);
    }

    internal interface IScheduler
    {
        bool ScheduleAction(Action action);
        /// <summary>
        /// The returned nint is the timer handle that CancelTimer takes to stop it.
        /// </summary>
        nint CreateTimer(uint period, uint resolution, NativeDisplayApi.TimerFlags flags, uint delay, uint user, uint reserved);
        bool CancelTimer(nint timer);
        /// <summary>
        /// The returned IDisposable is the caller's only handle on the repeating work.
        /// </summary>
        IDisposable ScheduleRepeating(TimeSpan interval, Action action);
        bool TryScheduleAction(Action action);
    }
}
