using System;
using System.Drawing;

// Example <input image> <output.png>: turns an image a quarter to the right, brightens it, saves a PNG
class Program
{
  static int Main(string[] args)
  {
    if(args.Length != 2) {
      Console.WriteLine("usage: Example <input image> <output.png>");
      return 1;
    }
    var edit = new ImageEdit.ImageEdit();
    edit.LoadImage(new Bitmap(args[0]));
    edit.RotateRight();
    edit.Brightness(10);
    // "C" picks the full-colour view and "p" the PNG format, the pair the save test checks.
    edit.SaveImage(args[1], "C", "p");
    Console.WriteLine("saved {0}: {1}x{2}", args[1], edit.ControlRef.Width, edit.ControlRef.Height);
    return 0;
  }
}
