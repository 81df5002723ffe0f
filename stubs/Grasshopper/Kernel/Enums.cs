// Stand-in for Grasshopper (the host kernel), written for this project's build and tests.
// The kernel enumerations the plug-in uses, with Grasshopper's names and values.
using System;

namespace Grasshopper.Kernel
{
    [Flags]
    public enum GH_Exposure
    {
        hidden = -1,
        primary = 2,
        secondary = 4,
        tertiary = 8,
        quarternary = 16,
        quinary = 32,
        senary = 64,
    }

    public enum GH_RuntimeMessageLevel
    {
        Blank = 0,
        Remark = 1,
        Warning = 10,
        Error = 20,
    }

    public enum GH_ParamAccess
    {
        item = 0,
        list = 1,
        tree = 2,
    }

    public enum GH_Conversion
    {
        Primary = 0,
        Secondary = 1,
        Both = 2,
    }

    public enum GH_GetterResult
    {
        success = 0,
        cancel = 1,
    }

    public enum GH_SolutionPhase
    {
        Blank = 0,
        Collecting = 1,
        Collected = 2,
        Computing = 3,
        Computed = 4,
        Failed = 5,
    }

    public enum GH_ParameterSide
    {
        Input = 0,
        Output = 1,
    }

    public enum GH_DocumentContext
    {
        Unloaded = 2,
        Close = 4,
        Lock = 5,
    }

    public enum GH_LoadingInstruction
    {
        Proceed = 0,
        Abort = 1,
    }
}
