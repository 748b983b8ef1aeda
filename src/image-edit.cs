/*
 * Holds an image as three parallel arrays of short values on a linear 0..32767 scale, edits them
 * in place, and converts to and from 24-bit GDI+ bitmaps through two gamma lookup tables.
 * LoadImage decodes a bitmap's gamma-encoded bytes into the arrays, and every edit method then
 * reads and writes only those arrays and the width and height fields. GetImage encodes the arrays
 * back into a fresh bitmap, which SaveImage and resize build on. The gamma tables must be filled,
 * as the constructor does, before any load or output. UndoSave and Undo copy the arrays and
 * dimensions to and from a separate snapshot.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace ImageEdit {

  public class ImageEdit : System.IDisposable
  {
    private Bitmap bmp;
    private int bmpWidth;   // length of bitmap image in pixels
    private int bmpHeight;  // height of bitmap image in pixels
    private BitmapData bmpdata;
    private unsafe byte *bptr; //start of bitmap in memory
    private unsafe byte *pixel; //adress of current pixel
    private int stride;  //difference between 1 line and next in memory
    /// <summary>
    /// Row-major, so pixel (x, y) is at x + y*bmpWidth. Edits clamp to -32767..32767, so values can
    /// go negative even though loading only yields 0..32767.
    /// </summary>
    private short[] red, green, blue;   // Real image, always in linear space
    private short[] ured, ugreen, ublue; // For undo buffer
    private int uwidth, uheight;
    private bool canundo;

    private double GAMMA;
    private short[] gamma_to_linear = new short[256];
    /// <summary>
    /// Index range 0..32767 only, so every reader clamps a channel value into that range before
    /// looking it up.
    /// </summary>
    private byte[] linear_to_gamma = new byte[32768]; //Every output pixel <32768

    public ImageEdit()
      {
        GAMMA = 2.2;
        // Both tables are built here because LoadImage reads gamma_to_linear and GetImage reads
        // linear_to_gamma. Calling SetIpGamma later only affects later loads, and SetOpGamma only
        // affects later output and histograms.
        SetIpGamma(GAMMA); //Init gamma tables
        SetOpGamma(GAMMA);
        canundo = false;
      }

    public bool CanUndo
    {
      get { return canundo; }
    }

//Returns Double that represents DLL version
    public double DllVersion
      {
        get { return 1.4; }
      }

    public Bitmap ControlRef
    {
      get { return bmp; }
    }


    public void Brightness(double br)
    {
      // br is a percent of full scale: br = 10 gives 3276, and br = -100 gives -32767.
      int brightness = (int)(br * 327.67);
      brightness = Math.Min(Math.Max(-32767, brightness), 32767); //Correct values
      for(int i=0; i<(bmpWidth*bmpHeight); i++)
        {
          red[i] = (short)Math.Max(-32767, Math.Min((red[i] + brightness), 32767));
          green[i] = (short)Math.Max(-32767, Math.Min((green[i] + brightness), 32767));
          blue[i] = (short)Math.Max(-32767, Math.Min((blue[i] + brightness), 32767));
        }
    }
    public void Contrast(double b)
      {
        // The factor scales linear values directly: 150 gives 1.5, so 10000 becomes 15000, and 0
        // stays 0.
        b /= 100.0; //Convert percent to range 0..2.0
        for(int i=0; i<(bmpWidth*bmpHeight); i++)
          {
            red[i] = (short)Math.Max(-32767.0, Math.Min((red[i]*b), 32767.0));
            green[i] = (short)Math.Max(-32767.0, Math.Min((green[i]*b), 32767.0));
            blue[i] = (short)Math.Max(-32767.0, Math.Min((blue[i]*b), 32767.0));
          }
      }

    public void Crop(int x1, int y1, int x2, int y2)
    {
      // The bounds are inclusive, so x1 = 0 and x2 = 9 give 10 columns. Pixels are copied row by
      // row into new arrays, which then replace the old ones along with the new dimensions.
      short[] red1 = new short[(x2-x1+1)*(y2-y1+1)];
      short[] green1 = new short[(x2-x1+1)*(y2-y1+1)];
      short[] blue1 = new short[(x2-x1+1)*(y2-y1+1)];
      int j=0;
      for(int j1=y1; j1<=y2; j1++)
        {
          // Row offset in the old layout. bmpWidth is only changed after the copy finishes.
          int mul1 = j1*bmpWidth;
          for(int i=x1; i<=x2; i++)
            {
              red1[j] = red[i+mul1];
              green1[j] = green[i+mul1];
              blue1[j++]=blue[i+mul1];
            }
        }
      red = red1;
      green = green1;
      blue = blue1;
      bmpWidth = x2-x1+1;
      bmpHeight = y2-y1+1;
    }
    /// <summary>
    /// vals needs at least 256 entries, each a percent multiplier indexed by value/128, which maps
    /// 0..32767 onto 0..255. For example, red 16384 uses vals[128], and 150 there gives 24576.
    /// Negative values use vals[0].
    /// </summary>
    public void Curve(double[] vals, string chan)
      {
        int gray;   //these variables used to save declarations in the for loop
        double temp;
        for(int i=0; i < (bmpWidth*bmpHeight); i++)
          {
            // Any channel string other than r, g or b takes the master branch. That branch picks
            // the factor from the weighted gray and applies it to all three channels.
            if(chan.ToLower() == "r") {
              temp = vals[Math.Max(0, red[i]/128)]/100.0;
              red[i] = (short)Math.Max(-32767.0, Math.Min((red[i]*temp), 32767.0));
            }
            else if(chan.ToLower() == "g") {
              temp = vals[Math.Max(0, green[i]/128)]/100.0;
              green[i] = (short)Math.Max(-32767.0, Math.Min((green[i]*temp), 32767.0));
            }
            else if(chan.ToLower() == "b") {
              temp = vals[Math.Max(0, blue[i]/128)]/100.0;
              blue[i] = (short)Math.Max(-32767.0, Math.Min((blue[i]*temp), 32767.0));
            }
            else { //Master curve
              gray = (int)((red[i]*0.3)+(green[i]*0.59)+(blue[i]*0.11));
              temp = vals[Math.Max(0, gray/128)] / 100.0;
              red[i] = (short)Math.Max(-32767.0, Math.Min((red[i]*temp), 32767.0));
              green[i] = (short)Math.Max(-32767.0, Math.Min((green[i]*temp), 32767.0));
              blue[i] = (short)Math.Max(-32767.0, Math.Min((blue[i]*temp), 32767.0));
            }
          }
      }
    /// <summary>
    /// Convolves each interior pixel with a 3x3 kernel in vals, read row by row from the top-left
    /// neighbour, and divides each sum by weight. With all nine values set to 1 and weight 9, each
    /// pixel becomes the mean of its neighbourhood.
    /// </summary>
    public void Filter(int[] vals, int weight)
    { //Transforms image according to vals.
      // The results go to new arrays, so every neighbour read comes from the unfiltered image.
      short[] red1 = new short[bmpWidth*bmpHeight];
      short[] green1 = new short[bmpWidth*bmpHeight];
      short[] blue1 = new short[bmpWidth*bmpHeight];
      for(int j=1; j<(bmpHeight-1); j++) { //for each pixel except border
        int mul1 = (j-1)*bmpWidth;
        int mul2 = j*bmpWidth;// precalculated mul factors
        int mul3 = (j+1)*bmpWidth;

        // The first and last pixel of each interior row are copied unchanged because they lack a
        // full neighbourhood.
        red1[mul2] = red[mul2];
        green1[mul2] = green[mul2];
        blue1[mul2] = blue[mul2];
        red1[bmpWidth-1+mul2] = red[bmpWidth-1+mul2];
        green1[bmpWidth-1+mul2] = green[bmpWidth-1+mul2];
        blue1[bmpWidth-1+mul2] = blue[bmpWidth-1+mul2];

        int temp1, temp2, temp3;

        for (int i=1; i<(bmpWidth-1); i++)  {

          // The top and bottom rows are copied inside the pixel loop, once on the first and once
          // on the last interior row. The four corners are copied after the loops.
          if(j==1) { //Copy first and last lines
            red1[i]  = red[i];
            green1[i]  = green[i];
            blue1[i]  = blue[i ];
          }
          if(j==(bmpHeight-2)){
            red1[i+mul3]  = red[i+mul3];
            green1[i+mul3]  = green[i+mul3];
            blue1[i+mul3]  = blue[i+mul3];
          }
          temp1 = (red[i+mul1-1] * (vals[0]) + // now matrix multiplication
                   red[i+mul1] * (vals[1])   +
                   red[i+mul1+1] * (vals[2])   +
                   red[i+mul2-1] * (vals[3])   +
                   red[i+mul2] *   (vals[4])   +
                   red[i+mul2+1] * (vals[5])   +
                   red[i+mul3-1] * (vals[6])   +
                   red[i+mul3] *   (vals[7])   +
                   red[i+mul3+1] * (vals[8]) )/weight;

          temp2 = (green[i+mul1-1] * (vals[0]) +
                   green[i+mul1] *   (vals[1])   +
                   green[i+mul1+1] * (vals[2])   +
                   green[i+mul2-1] * (vals[3])   +
                   green[i+mul2] *   (vals[4])   +
                   green[i+mul2+1] * (vals[5])   +
                   green[i+mul3-1] * (vals[6])   +
                   green[i+mul3] *   (vals[7])   +
                   green[i+mul3+1] * (vals[8]) )/weight;

          temp3 = (blue[i+mul1-1] * (vals[0]) +
                   blue[i+mul1] *   (vals[1])   +
                   blue[i+mul1+1] * (vals[2])   +
                   blue[i+mul2-1] * (vals[3])   +
                   blue[i+mul2] *   (vals[4])   +
                   blue[i+mul2+1] * (vals[5])   +
                   blue[i+mul3-1] * (vals[6])   +
                   blue[i+mul3] *   (vals[7])   +
                   blue[i+mul3+1] * (vals[8]) )/weight;

          red1[i+mul2] = (short)Math.Max(-32767, Math.Min(temp1, 32767)); //Array boundary check
          green1[i+mul2] = (short)Math.Max(-32767, Math.Min(temp2, 32767));
          blue1[i+mul2] = (short)Math.Max(-32767, Math.Min(temp3, 32767));
        }
      }
      // Corners fall outside both the row-loop copies and the column copies.
      red1[0] = red[0];
      green1[0] = green[0];
      blue1[0] = blue[0];

      int mul;
      mul=bmpWidth-1;
      red1[mul] = red[mul];
      green1[mul] = green[mul];
      blue1[mul] = blue[mul];

      mul=bmpWidth*(bmpHeight-1);
      red1[mul] = red[mul];
      green1[mul] = green[mul];
      blue1[mul] = blue[mul];

      mul=bmpWidth*bmpHeight-1;
      red1[mul] = red[mul];
      green1[mul] = green[mul];
      blue1[mul] = blue[mul];

      red = red1;
      green = green1;
      blue = blue1;
    }

    public void Flip()
      {
        short temp0, temp1, temp2;
        // Swaps row j with row bmpHeight-1-j. For an odd height the middle row stays in place.
        for (int j=0; j<(bmpHeight/2); j++) {
          int mul1 = j*bmpWidth;
          int mul2 = (bmpHeight-1-j)*bmpWidth;
          for (int i=0; i<bmpWidth; i++) {
            temp0 = red[mul1]; //Exchange 1st and last lines
            temp1 = green[mul1];
            temp2 = blue[mul1];

            red[mul1] = red[mul2];
            green[mul1] = green[mul2];
            blue[mul1] = blue[mul2];

            red[mul2] = temp0;
            green[mul2] = temp1;
            blue[mul2] = temp2;

            mul1++;
            mul2++;
          }
        }
      }

    public int[] GetHistogram(string chan)
    {
      // One bin per 8-bit output level. Each pixel goes through linear_to_gamma, so the counts
      // match the levels GetImage would write rather than the linear values.
      int[] hist = new int[256]; //for histogram drawing
      int gray;
      int ofs, mul;
      for(int j=0; j<bmpHeight; j++)
        {
          mul = j*bmpWidth;
          if (chan.ToLower() == "r") {
            for (int i=0; i<bmpWidth; i++) {
              ofs=i+mul;
              hist[linear_to_gamma[Math.Max(0, Math.Min((int)red[ofs], 32767))]]++;
            }
          }
          else if (chan.ToLower() == "g") {
            for (int i=0; i<bmpWidth; i++) {
              ofs=i+mul;
              hist[linear_to_gamma[Math.Max(0, Math.Min((int)green[ofs], 32767))]]++;
            }
          }
          else if (chan.ToLower() == "b") {
            for (int i=0; i<bmpWidth; i++) {
              ofs=i+mul;
              hist[linear_to_gamma[Math.Max(0, Math.Min((int)blue[ofs], 32767))]]++;
            }
          }
          else { //Master curve
            for (int i=0; i<bmpWidth; i++) {
              ofs=i+mul;
              // Weighted gray using the same 0.3, 0.59 and 0.11 weights as Curve, GrayScale and
              // Saturation.
              gray = (int)((red[ofs]*0.3)+(green[ofs]*0.59)+(blue[ofs]*0.11)); // Matrix mul
              gray= Math.Max(-32767, Math.Min(gray, 32767));
              hist[linear_to_gamma[Math.Max(0, Math.Min(gray, 32767))]]++;
            }
          }
        }
      return hist;
    }

    public unsafe Bitmap GetImage(string chan)
    {
      // Each call makes a new bitmap and stores it in bmp, which is what ControlRef returns and
      // what SaveImage and resize then use.
      bmp = new Bitmap(bmpWidth, bmpHeight);
      bmpdata = bmp.LockBits(new Rectangle(0, 0, bmpWidth, bmpHeight), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
      bptr = (byte *) bmpdata.Scan0;
      // Stride can exceed bmpWidth*3 because GDI+ pads rows, so row addresses use stride while
      // array indices use bmpWidth.
      stride = bmpdata.Stride;

      if(chan.ToLower() == "r")
        {
          int mul, j, ofs2;
          for(int j1=0; j1<bmpHeight; j1++) {
            mul = j1*bmpWidth;
            ofs2 = j1*stride;
            for (int i=0; i<bmpWidth; i++) {
              j = i + mul; //indeces for image array
              // Format24bppRgb stores bytes as blue, green, red. The red-only view therefore
              // zeroes the first two bytes and writes red to the third.
              pixel = bptr + ofs2 + (i*3); // addr of current pixel
              *(pixel++) = 0;
              *(pixel++) = 0;
              *(pixel++) = linear_to_gamma[Math.Max(0, Math.Min((int)red[j], 32767))];
            }
          }
          bmp.UnlockBits(bmpdata);
          return bmp;
        }
      else if(chan.ToLower() == "g")
        {
          int mul, j, ofs2;
          for(int j1=0; j1<bmpHeight; j1++) {
            mul = j1*bmpWidth;
            ofs2 = j1*stride;
            for (int i=0; i<bmpWidth; i++) {
              j = i + mul; //indeces for image array
              pixel = bptr + ofs2 + (i*3); // addr of current pixel
              *(pixel++) = 0;
              *(pixel++) = linear_to_gamma[Math.Max(0, Math.Min((int)green[j], 32767))];
              *(pixel++) = 0 ;
            }
          }
          bmp.UnlockBits(bmpdata);
          return bmp;
        }
      else if(chan.ToLower() == "b")
        {
          int mul, j, ofs2;
          for(int j1=0; j1<bmpHeight; j1++) {
            mul = j1*bmpWidth;
            ofs2 = j1*stride;
            for (int i=0; i<bmpWidth; i++) {
              j = i + mul; //indeces for image array
              pixel = bptr + ofs2 + (i*3); // addr of current pixel
              *(pixel++) = linear_to_gamma[Math.Max(0, Math.Min((int)blue[j], 32767))];
              *(pixel++) = 0;
              *(pixel++) =  0;
            }
          }
          bmp.UnlockBits(bmpdata);
          return bmp;
        }
      else if(chan.ToLower() == "l")
        {
          int mul, j, ofs2, temp;
          for(int j1=0; j1<bmpHeight; j1++) {
            mul = j1*bmpWidth;
            ofs2 = j1*stride;
            for (int i=0; i<bmpWidth; i++) {
              j = i + mul; //indeces for image array
              pixel = bptr + ofs2 + (i*3); // addr of current pixel
              // Luminance view: the weighted gray is written to all three bytes.
              temp = (int)((red[j]*0.3)+(green[j]*0.59)+(blue[j]*0.11));
              temp = linear_to_gamma[Math.Max(0, Math.Min(temp, 32767))];
              *(pixel++) = (byte)temp;
              *(pixel++) = (byte)temp;
              *(pixel++) = (byte)temp;
            }
          }
          bmp.UnlockBits(bmpdata);
          return bmp;
        }
      else {
        // Full-colour output for any other channel string, such as the "C" passed by resize.
        int mul ,j, l;
        for(int i=0; i<bmpHeight; i++) {
          mul = i*bmpWidth;
          l = i*stride;
          for(int m=0; m<bmpWidth; m++) {
            j=m+mul;
            pixel = bptr + l + (m*3);
            *(pixel++) = linear_to_gamma[Math.Max(0, Math.Min((int)blue[j], 32767))];
            *(pixel++) = linear_to_gamma[Math.Max(0, Math.Min((int)green[j], 32767))];
            *(pixel++) = linear_to_gamma[Math.Max(0, Math.Min((int)red[j], 32767))];
          }
        }
      bmp.UnlockBits(bmpdata);
      return bmp;
      }
    }


    public double Highest()
    {
      // The maximum starts at 0 and is capped at 32767, so the result is a percent from 0 to 100.
      // A brightest value of 16383 returns about 50.
      double max=0;
      for(int i=0; i<(bmpWidth*bmpHeight); i++) {
        max=Math.Min(32767.0,Math.Max(Math.Max(Math.Max(max, blue[i]),green[i]),red[i]));
      }
      return (max/327.67);
    }
    public void Hue(double rp, double gp, double bp) //percents for respective channels
    {
      // Each channel is scaled by its own percent: 100 leaves it unchanged, and 50 halves its
      // linear value.
      rp = rp / 100.0;
      gp = gp / 100.0;
      bp = bp / 100.0;
      for(int i=0; i<(bmpWidth*bmpHeight); i++)
        {
          red[i] = (short)Math.Max(-32767.0, Math.Min((red[i]*rp), 32767.0));
          green[i] = (short)Math.Max(-32767.0, Math.Min((green[i]*gp), 32767.0));
          blue[i] = (short)Math.Max(-32767.0, Math.Min((blue[i]*bp), 32767.0));
        }
    }
    public void InvertImage()
    {
      for(int i=0; i<(bmpWidth*bmpHeight); i++)
        {
          // Mirrors each value about 32767: 0 becomes 32767 and 32767 becomes 0. A negative value
          // would exceed 32767 and is capped there.
          red[i] = (short)Math.Min(32767-red[i], 32767);
          green[i] = (short)Math.Min(32767-green[i], 32767);
          blue[i] = (short)Math.Min(32767-blue[i], 32767);
        }
    }
    //  calculates RGB components from gamma-corrected values
    public unsafe void LoadImage(Bitmap bm)
    {
      // The passed bitmap is kept as bmp and locked directly. LockBits with Format24bppRgb
      // presents its pixels as 24-bit BGR whatever its stored format.
      bmp = bm;
      bmpWidth = bmp.Width;
      bmpHeight = bmp.Height;

      bmpdata = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb); // import image
      bptr = (byte *) bmpdata.Scan0;
      stride = bmpdata.Stride;

      // The arrays are replaced, not resized. The undo snapshot is left as it was.
      red = new short[bmpWidth*bmpHeight];
      green = new short[bmpWidth*bmpHeight];
      blue = new short[bmpWidth*bmpHeight];
      int mul, j, ofs;

      for (int i=0; i<bmpHeight; i++)
        {
          mul = i*bmpWidth;
          ofs = i*stride;
          for (int x=0; x<bmpWidth; x++) {
            j=x+mul;
            pixel= bptr + ofs + (x*3);
            // Bytes come in blue, green, red order. For example, byte 128 maps through
            // gamma_to_linear to 7193 at gamma 2.2.
            blue[j] = gamma_to_linear[*(pixel++)];
            green[j] = gamma_to_linear[*(pixel++)];
            red[j] = gamma_to_linear[*(pixel++)];
          }
        }
      bmp.UnlockBits(bmpdata);
    }


    public double Lowest()
      {
        // The minimum starts at full scale and is floored at 0, so negative values count as 0 and
        // the result is a percent from 0 to 100.
        double min = 32767.0;
        for(int i=0; i<(bmpWidth*bmpHeight); i++) {
          min = Math.Max(0.0,Math.Min(Math.Min(Math.Min(min, blue[i]),green[i]),red[i]));
        }
        return (min/327.67);
      }

    public void Mirror()
      {
        short temp0, temp1, temp2;
        for(int j=0; j<bmpHeight; j++) {
          int beg = j*bmpWidth; // 1st and last index in current row
          int end = beg+bmpWidth-1;
          // Swaps from both ends toward the centre of each row. For an odd width the middle pixel
          // stays in place.
          for(int i=0; i<bmpWidth/2; i++) {
            temp0 = red[beg];
            temp1 = green[beg];
            temp2 = blue[beg];

            red[beg] = red[end];
            green[beg] = green[end];
            blue[beg] = blue[end];

            red[end] = temp0;
            green[end] = temp1;
            blue[end] = temp2;
            beg++;
            end--;
          }
        }
      } //Mirrors image

    public void resize(int width, int height)
      {
        // Writes the current arrays into bmp so the scaling works on gamma-encoded pixels.
        // LoadImage then decodes the scaled bitmap back into linear arrays with the new
        // dimensions.
        GetImage("C"); // for converting to gamma space
        Bitmap newim = new Bitmap(width, height);
        Graphics g = Graphics.FromImage(newim);
        g.DrawImage(bmp,
                    new Rectangle(0,0,width,height),
                    new Rectangle(0,0,bmpWidth,bmpHeight),
                    GraphicsUnit.Pixel);
        g.Dispose();
        LoadImage(newim);
      }
    public void RotateLeft()
    {
      // Copies are needed because the rotation writes into the same arrays it reads from. Those
      // arrays can be reused since the pixel count is unchanged.
      short[] tempr = (short[])red.Clone();
      short[] tempg = (short[])green.Clone();
      short[] tempb = (short[])blue.Clone();
      int temp = bmpWidth;
      bmpWidth = bmpHeight;
      bmpHeight = temp;

      // Walks the source in order. Each source row fills one destination column from the bottom
      // row upward, so old pixel (x, 0) lands at (0, oldWidth-1-x), a counter-clockwise turn.
      int indcl=0; // index in image representation
      for(int  j=0; j<bmpWidth; j++) {
        // Offset of the bottom row, using the already swapped dimensions.
        int j1=(bmpHeight-1)*bmpWidth;
        while (j1>=0)
          {
            red[j+j1] = tempr[indcl];
            green[j+j1] = tempg[indcl];
            blue[j+j1] = tempb[indcl++];
            j1 -= bmpWidth;
          }
      }
    }

    public void RotateRight()
    {
      short[] tempr = (short[])red.Clone();
      short[] tempg = (short[])green.Clone();
      short[] tempb = (short[])blue.Clone();
      int temp = bmpWidth;
      bmpWidth = bmpHeight;
      bmpHeight = temp;

      // Each source row fills one destination column from top to bottom, starting at the rightmost
      // column, so old row 0 becomes the right edge, a clockwise turn.
      temp=0; // index in image representation
      for(int j=(bmpWidth-1); j>=0; j--) {
        for(int i=0; i<(bmpHeight*bmpWidth); i+=bmpWidth) {
          red[j+i] = tempr[temp];
          green[j+i] = tempg[temp];
          blue[j+i] = tempb[temp++];
        }
      }
    }

    public void SaveImage(string filename, string chan, string format)
      {
        GetImage(chan);

        // Anything other than b, g or p, including an empty string, saves as JPEG. The chan
        // argument selects the view GetImage renders before saving.
        switch(format.ToLower())
          {
          case "b":
            bmp.Save(filename, ImageFormat.Bmp);
            break;
          case "g":
            bmp.Save(filename, ImageFormat.Gif);
            break;
          case "p":
            bmp.Save(filename, ImageFormat.Png);
            break;
          default:
            bmp.Save(filename, ImageFormat.Jpeg);
            break;
          }
      }

    public void SetIpGamma(double gamma)
    {
      double temp;
      for(int i=0; i<256; i++)
        {
          // Maps each 8-bit level to linear: 128 gives about 0.2195 * 32767 = 7193 at gamma 2.2,
          // and 255 gives 32767.
          temp = Math.Pow((i/255.0), gamma)*32767;
          gamma_to_linear[i] = (short)temp;
        }
    }
    public void SetOpGamma(double gamma)
    {
      double temp;
      for(int i=0; i<32768; i++)
        {
          // Inverse mapping with rounding by +0.5: 7193 returns to 128 at gamma 2.2, so a load
          // followed by output keeps the level.
          temp = Math.Pow((i/32767.0), (1.0/gamma))*255;
          linear_to_gamma[i] = (byte)(temp + 0.5);
        }
    }

    public void Saturation (double percent)
    {
      int gray, rt, gt, bt;
      // Negating the percent makes -100 give p = 1, which moves each channel fully to gray.
      // Positive percents push channels away from gray: with percent 50, red 20000 and gray 15000,
      // red becomes 20000 + 2500 = 22500.
      double p = (-percent) / 100; //User percent convert to factor, 0=unchanged, 1=grayscale.
      for(int i=0; i < (bmpWidth*bmpHeight); i++)
        {
          gray = (int)((red[i]*0.3)+(green[i]*0.59)+(blue[i]*0.11));
          // Gray is floored at 0 here, unlike in GrayScale, so negative channels are pulled toward
          // 0 rather than toward a negative gray.
          gray= Math.Max(0, Math.Min(gray, 32767));
          rt = red[i] + (int)(p*(gray - red[i]));
          gt = green[i] + (int)(p*(gray - green[i]));
          bt = blue[i] + (int)(p*(gray - blue[i]));

          red[i] = (short) Math.Max(-32767, Math.Min(rt, 32767));
          green[i] = (short) Math.Max(-32767, Math.Min(gt, 32767));
          blue[i] = (short) Math.Max(-32767, Math.Min(bt, 32767));
        }
    }

    public void GrayScale()
      {
        int gray;
        for(int i=0; i < (bmpWidth*bmpHeight); i++)
          {
            gray = (int)((red[i]*0.3)+(green[i]*0.59)+(blue[i]*0.11));
            gray= Math.Max(-32767, Math.Min(gray, 32767));
            red[i] = (short) gray;
            green[i] = (short) gray;
            blue[i] = (short) gray;
          }
      }

    public bool Undo()
      {
        if(canundo) {
          // Restores copies of the snapshot rather than the snapshot itself, so later edits leave
          // it intact. canundo stays true, so repeated Undo calls return to the same state.
          red = (short[]) ured.Clone();
          green = (short[]) ugreen.Clone();
          blue = (short[]) ublue.Clone();
          bmpWidth = uwidth;
          bmpHeight = uheight;
          return true;
        } else
          return false;
      }

    public void UndoClear()
      {
        ured = null;
        ugreen = null;
        ublue = null;
        canundo = false;
      }

    /// <summary>
    /// Callers take a snapshot before an edit. Each call overwrites the previous one, and the
    /// dimensions are saved too, so Crop and rotations can be undone.
    /// </summary>
    public void UndoSave()
      {
        ured = (short[]) red.Clone();
        ugreen = (short[]) green.Clone();
        ublue = (short[]) blue.Clone();
        uwidth = bmpWidth;
        uheight = bmpHeight;
        canundo = true;
      }

    public void Dispose() { //Must be public
      // Only the reference held in bmp is dropped. The arrays and lookup tables stay allocated
      // until the object itself is collected.
      bmp = null;
    }
  }
} //end of namespace
