/*
 * Tests drive ImageEdit as a caller would: each test builds a small bitmap pixel by pixel, loads
 * it, applies edits, then reads pixels back through GetImage or saves and reopens files. Expected
 * values come from helpers that model the levels the tests assume: each 0..255 level is held as
 * (L/255)^2.2 times 32767, edits act on those values, and display goes back through the inverse
 * power. Edits pile up on one editor, so a test reloads wherever it needs a fresh image.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;
using Editor = ImageEdit.ImageEdit;

// Tests of ImageEdit, called as a caller calls it
public class ImageEditTests
{
  /// <summary>
  /// Six distinct colors, so checks on flips, rotations and crops can tell where each pixel went.
  /// </summary>
  static readonly Color A = Color.FromArgb(60, 80, 160), B = Color.FromArgb(128, 200, 255),
    C = Color.FromArgb(0, 4, 255), D = Color.FromArgb(255, 0, 128), E = Color.FromArgb(200, 30, 90),
    F = Color.FromArgb(10, 240, 50);

  // a level L is held as (L/255)^2.2 x 32767 and shown through the inverse
  static int Lin(int level) { return (short)(Math.Pow(level / 255.0, 2.2) * 32767); }
  /// <summary>
  /// Show clamps to 0..32767 before the inverse power and rounds with +0.5, so any value pushed
  /// below zero shows as 0 and any above full scale as 255.
  /// </summary>
  static int Show(int v) { return (int)(Math.Pow(Math.Max(0, Math.Min(v, 32767)) / 32767.0, 1.0 / 2.2) * 255 + 0.5); }
  /// <summary>
  /// Gray is luminance taken on the held values, truncated to int; Show(Gray(c)) is the level
  /// expected from luminance views and histograms.
  /// </summary>
  static int Gray(Color c) { return (int)(Lin(c.R) * 0.3 + Lin(c.G) * 0.59 + Lin(c.B) * 0.11); }

  /// <summary>
  /// Pixels fill row-major, with pixel i at column i % width and row i / width.
  /// </summary>
  static Editor Load(int width, params Color[] px) // pixels row by row
  {
    var bm = new Bitmap(width, px.Length / width);
    for(int i = 0; i < px.Length; i++) bm.SetPixel(i % width, i / width, px[i]);
    var edit = new Editor();
    edit.LoadImage(bm);
    return edit;
  }

  static void Expect(Bitmap bm, int x, int y, int r, int g, int b)
  {
    Color c = bm.GetPixel(x, y);
    // Compares only R, G and B, ignoring alpha, as one array so a failure prints all three.
    Assert.Equal(new[] { r, g, b }, new[] { (int)c.R, (int)c.G, (int)c.B });
  }
  static void Expect(Bitmap bm, int x, int y, Color c) { Expect(bm, x, y, c.R, c.G, c.B); }
  static void ExpectAll(Bitmap bm, params Color[] px) // pixels row by row
  {
    // The count is checked first, so a size mismatch fails before GetPixel reads outside the
    // bitmap.
    Assert.Equal(px.Length, bm.Width * bm.Height);
    for(int i = 0; i < px.Length; i++) Expect(bm, i % bm.Width, i / bm.Width, px[i]);
  }

  // each channel of each pixel through f, on the linear values
  static void ExpectEach(Bitmap bm, Color[] px, Func<int, int> f)
  {
    for(int i = 0; i < px.Length; i++)
      Expect(bm, i % bm.Width, i / bm.Width, Show(f(Lin(px[i].R))), Show(f(Lin(px[i].G))), Show(f(Lin(px[i].B))));
  }

  [Fact]
  public void LoadedImageComesBackAsItWentIn()
  {
    var px = new[] { A, B, C, D, Color.White, Color.Black };
    var edit = Load(3, px);
    Bitmap bm = edit.GetImage("C");
    Assert.Same(bm, edit.ControlRef);
    Assert.Equal(3, bm.Width);
    ExpectAll(bm, px);
  }

  [Fact]
  public void ChannelViewsShowOneChannelOrLuminance()
  {
    var edit = Load(1, A);
    Expect(edit.GetImage("r"), 0, 0, 60, 0, 0);
    Expect(edit.GetImage("g"), 0, 0, 0, 80, 0);
    Expect(edit.GetImage("B"), 0, 0, 0, 0, 160);
    int l = Show(Gray(A));
    Expect(edit.GetImage("l"), 0, 0, l, l, l);
  }

  [Fact]
  public void SaveWritesEachFormatAndChannel()
  {
    var edit = Load(2, A, B, C, D);
    // A fresh folder per run; the finally block deletes it even when an assert fails.
    string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    Directory.CreateDirectory(dir);
    try {
      var formats = new[] { ImageFormat.Bmp, ImageFormat.Gif, ImageFormat.Png, ImageFormat.Jpeg };
      // The letters b, g, p and j select Bmp, Gif, Png and Jpeg. Files have no extension, so
      // RawFormat proves the format. Only PNG is compared pixel for pixel, because GIF palettes
      // and JPEG compression alter colors.
      var letters = new[] { "b", "g", "p", "j" };
      for(int i = 0; i < 4; i++) {
        string file = Path.Combine(dir, letters[i]);
        edit.SaveImage(file, "C", letters[i]);
        using(var bm = new Bitmap(file)) {
          Assert.Equal(formats[i].Guid, bm.RawFormat.Guid);
          Assert.Equal(new Size(2, 2), bm.Size);
          if(i == 2) Expect(bm, 1, 1, D);
        }
      }
      string red = Path.Combine(dir, "red.png");
      edit.SaveImage(red, "r", "p");
      using(var bm = new Bitmap(red)) Expect(bm, 0, 0, 60, 0, 0);
    } finally { Directory.Delete(dir, true); }
  }

  [Fact]
  public void BrightnessAddsPercentOfFullScale()
  {
    var px = new[] { A, Color.White };
    var edit = Load(2, px);
    edit.Brightness(10);
    // 10 percent of 32767 adds 3276. White goes past full scale and still shows as 255, and -200
    // then drives it far below zero, to black.
    ExpectEach(edit.GetImage("C"), px, v => v + 3276);
    edit.Brightness(-200);
    Expect(edit.GetImage("C"), 1, 0, Color.Black);
  }

  [Fact]
  public void ContrastScalesAndHundredKeeps()
  {
    var px = new[] { A, B };
    var edit = Load(2, px);
    // The factor is percent over 100, truncated: 100 keeps the values and 50 halves them.
    edit.Contrast(100);
    ExpectEach(edit.GetImage("C"), px, v => v);
    edit.Contrast(50);
    ExpectEach(edit.GetImage("C"), px, v => (int)(v * 0.5));
  }

  [Fact]
  public void HueScalesEachChannel()
  {
    var edit = Load(1, B);
    // One percentage each for R, G and B: red at 100 keeps 128, green is halved, blue at 0 goes to
    // 0.
    edit.Hue(100, 50, 0);
    Expect(edit.GetImage("C"), 0, 0, 128, Show((int)(Lin(200) * 0.5)), 0);
  }

  [Fact]
  public void SaturationKeepsGraysOrStrengthens()
  {
    var edit = Load(1, A);
    // 0 leaves A unchanged, 50 moves each channel away from gray (A's low red falls, its high blue
    // rises), and -100 collapses the pixel to its luminance.
    edit.Saturation(0);
    Expect(edit.GetImage("C"), 0, 0, A);
    edit.Saturation(50);
    Color c = edit.GetImage("C").GetPixel(0, 0);
    Assert.True(c.R < A.R && c.B > A.B);
    edit = Load(1, A);
    edit.Saturation(-100);
    int l = Show(Gray(A));
    Expect(edit.GetImage("C"), 0, 0, l, l, l);
  }

  [Fact]
  public void GrayScaleSetsEveryChannelToLuminance()
  {
    var edit = Load(2, A, D);
    edit.GrayScale();
    Bitmap bm = edit.GetImage("C");
    int a = Show(Gray(A)), d = Show(Gray(D));
    Expect(bm, 0, 0, a, a, a);
    Expect(bm, 1, 0, d, d, d);
  }

  [Fact]
  public void InvertGivesNegative()
  {
    var px = new[] { D, A };
    var edit = Load(2, px);
    edit.InvertImage();
    ExpectEach(edit.GetImage("C"), px, v => 32767 - v);
    // D's red 255 becomes 0, its green 0 becomes full scale, and its blue is 32767 - Lin(128).
    Expect(edit.GetImage("C"), 0, 0, 0, 255, Show(32767 - Lin(128)));
    edit = Load(1, Color.Black);
    // Black at 0 drops to -16383, and inverting gives 49150, which is above full scale and shows
    // as 255.
    edit.Brightness(-50); // below black turns to white, not back to black
    edit.InvertImage();
    Expect(edit.GetImage("C"), 0, 0, Color.White);
  }

  [Fact]
  public void CurveScalesByLevelPercent()
  {
    var vals = new double[256];
    // The curve is indexed by shown level and gives a percentage. On "r", D's red at 255 gets 50
    // and becomes 16383, while blue and black stay as they were.
    for(int i = 0; i < 256; i++) vals[i] = i < 128 ? 100 : 50; // bright half halved
    var px = new[] { D, Color.Black };
    var edit = Load(2, px);
    edit.Curve(vals, "r");
    int half = Show((int)(32767 * 0.5));
    Expect(edit.GetImage("C"), 0, 0, half, 0, 128);
    edit = Load(2, Color.White, D);
    edit.Curve(vals, "m"); // white halved, gray of D below half: kept
    ExpectAll(edit.GetImage("C"), Color.FromArgb(half, half, half), D);

    edit = Load(2, px); // darkened values lie below zero
    edit.Brightness(-50);
    edit.Curve(vals, "m");
    edit.Curve(vals, "g");
    // The expected result is the brightness shift alone, so both curve calls leave these values
    // unchanged.
    ExpectEach(edit.GetImage("C"), px, v => v - 16383);
  }

  [Fact]
  public void FilterConvolvesInsideAndKeepsBorder()
  {
    var w = Color.White;
    // A 3x4 image in which the two black pixels are interior. Each sees 7 white and 2 black pixels
    // in its 3x3 box, so it becomes 7*32767/9 = 25485; border pixels are expected unchanged.
    var px = new[] { w, w, w, w, Color.Black, w, w, Color.Black, w, w, w, w };
    var edit = Load(3, px);
    edit.Filter(new[] { 1, 1, 1, 1, 1, 1, 1, 1, 1 }, 9);
    int level = Show(7 * 32767 / 9);
    var blur = Color.FromArgb(level, level, level);
    ExpectAll(edit.GetImage("C"), w, w, w, w, blur, w, w, blur, w, w, w, w);
  }

  [Fact]
  public void CropKeepsBothCorners()
  {
    var edit = Load(3, A, B, C, D, E, F);
    // Corners are inclusive, so columns 1..2 and rows 0..1 give a 2x2 image of B, C, E, F.
    edit.Crop(1, 0, 2, 1);
    Bitmap bm = edit.GetImage("C");
    Assert.Equal(2, bm.Width);
    ExpectAll(bm, B, C, E, F);
  }

  [Fact]
  public void FlipAndMirror()
  {
    var edit = Load(2, A, B, C, D);
    edit.Flip();
    ExpectAll(edit.GetImage("C"), C, D, A, B);
    edit.Mirror();
    ExpectAll(edit.GetImage("C"), D, C, B, A);
  }

  [Fact]
  public void RotateRightAndLeft()
  {
    var edit = Load(3, A, B, C, D, E, F);
    // A 3x2 image turned right becomes 2x3; its first row, D then A, is the old left column read
    // bottom-up.
    edit.RotateRight();
    Bitmap bm = edit.GetImage("C");
    Assert.Equal(2, bm.Width);
    ExpectAll(bm, D, A, E, B, F, C);
    edit = Load(3, A, B, C, D, E, F);
    edit.RotateLeft();
    bm = edit.GetImage("C");
    Assert.Equal(2, bm.Width);
    ExpectAll(bm, C, F, B, E, A, D);
  }

  [Fact]
  public void ResizeScalesImage()
  {
    var edit = Load(2, A, A, A, A);
    // With one color everywhere, any interpolation must still give A at the sampled point.
    edit.resize(6, 4);
    Bitmap bm = edit.GetImage("C");
    Assert.Equal(new Size(6, 4), bm.Size);
    Color c = bm.GetPixel(3, 2);
    Assert.Equal(new[] { 60, 80, 160 }, new[] { (int)c.R, (int)c.G, (int)c.B });
  }

  [Fact]
  public void HistogramCountsLevels()
  {
    var edit = Load(2, A, A, B, Color.Black);
    // Bins are shown levels 0..255: two pixels at red 60, one at 128 and black at 0.
    int[] r = edit.GetHistogram("r");
    Assert.Equal(2, r[60]);
    Assert.Equal(1, r[128]);
    Assert.Equal(1, r[0]);
    int[] l = edit.GetHistogram("l");
    Assert.Equal(2, l[Show(Gray(A))]);
    Assert.Equal(1, l[Show(Gray(B))]);
  }

  [Fact]
  public void HighestAndLowestInPercent()
  {
    var edit = Load(2, A, E);
    // Results are percentages of 32767 across all channels: the highest is E's red 200 and the
    // lowest is E's green 30. After a full darkening, Lowest reports 0 rather than a negative
    // value.
    Assert.Equal(Lin(200) / 327.67, edit.Highest(), 6);
    Assert.Equal(Lin(30) / 327.67, edit.Lowest(), 6);
    edit.Brightness(-100);
    Assert.Equal(0, edit.Lowest());
  }

  [Fact]
  public void GammaForLoadingAndShowing()
  {
    var bm = new Bitmap(1, 1);
    bm.SetPixel(0, 0, Color.FromArgb(128, 128, 128));
    var edit = new Editor();
    edit.SetIpGamma(1.0);
    edit.LoadImage(bm);
    // Input gamma 1.0, set before LoadImage, stores 128 linearly as 16447. Display still applies
    // 2.2 until SetOpGamma(1.0) brings back exactly 128.
    int shown = Show((short)(128 / 255.0 * 32767));
    Expect(edit.GetImage("C"), 0, 0, shown, shown, shown);
    edit.SetOpGamma(1.0);
    Expect(edit.GetImage("C"), 0, 0, 128, 128, 128);
  }

  [Fact]
  public void UndoRestoresSavedImage()
  {
    var edit = Load(2, A, B, C, D);
    // Undo fails with nothing saved. One UndoSave then restores the 2x2 image after both the crop
    // to a single pixel and the invert.
    Assert.False(edit.Undo());
    edit.UndoSave();
    edit.Crop(0, 0, 0, 0);
    edit.InvertImage();
    Assert.True(edit.Undo());
    Bitmap bm = edit.GetImage("C");
    Assert.Equal(new Size(2, 2), bm.Size);
    Expect(bm, 1, 1, D);
    edit.UndoClear();
    Assert.False(edit.CanUndo);
    Assert.False(edit.Undo());
  }
}
