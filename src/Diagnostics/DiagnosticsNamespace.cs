namespace SpsController.Core.Diagnostics;
