// Stands in for Revit's Autodesk.Revit.Exceptions: Revit, a CAD program, does not run here.
using System;

namespace Autodesk.Revit.Exceptions;

/// <summary>What Revit throws for an argument it refuses, such as a ribbon tab's name that is taken.</summary>
public class ArgumentException(string message) : Exception(message);
