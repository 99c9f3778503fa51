// Stands in for Revit's Autodesk.Revit.Attributes: Revit, a CAD program, does not run here.
using System;

namespace Autodesk.Revit.Attributes;

public enum TransactionMode { Manual, ReadOnly }

/// <summary>How a command may change the model; Revit reads it before it runs the command.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class TransactionAttribute : Attribute
{
    /// <summary>
    /// The mode is ignored here; Revit enforces it.
    /// </summary>
    public TransactionAttribute(TransactionMode mode) { }
}
