// Writes ReceiptArt.Icon() as the 256x256 icon.png of a mod package, to the path it is given.
using System.IO;
using ShiftSlip;

File.WriteAllBytes(args.Length > 0 ? args[0] : "icon.png", ReceiptArt.Png(ReceiptArt.Icon(), 256, 256));
