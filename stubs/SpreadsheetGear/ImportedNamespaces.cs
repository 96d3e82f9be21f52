// Stands in for SpreadsheetGear (no NuGet package here): a namespace that the program imports without using a type of it.
namespace SpreadsheetGear.Calculation { }
