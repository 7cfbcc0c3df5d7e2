/*
 * Loads the station's branding images from resources embedded in the executing assembly: a
 * wordmark, an icon and a symbol. Each loader copies the decoded resource into a new object before
 * its stream closes, so the caller owns a result that does not depend on the stream. The wordmark
 * is also recoloured in its lower part.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;

namespace CyveRel.Station {
  internal static class StationBrand {
    internal static Image LoadWordmark(){
      using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("CyveRel.Wordmark")){
        using(var source=Image.FromStream(stream)){
          var image=new Bitmap(source.Width,source.Height,PixelFormat.Format32bppArgb);
          // The band starts at 60% of the height and runs to the bottom, so a 100-pixel-high image
          // gives subjectTop 60 and a 40-pixel band.
          int subjectTop=(int)(source.Height*0.6);
          var subject=new Rectangle(0,subjectTop,source.Width,source.Height-subjectTop);
          using(var graphics=Graphics.FromImage(image))
          using(var converter=new ImageAttributes()){
            graphics.DrawImageUnscaled(source,0,0);
            // The first three rows zero the source colour, the fourth keeps alpha, and the last
            // row adds a fixed colour, so each pixel in the band becomes one flat colour at its
            // own transparency.
            converter.SetColorMatrix(new ColorMatrix(new[]{new[]{0f,0f,0f,0f,0f},new[]{0f,0f,0f,0f,0f},new[]{0f,0f,0f,0f,0f},new[]{0f,0f,0f,1f,0f},new[]{0.8003922f,0.62784314f,0.45137253f,0f,1f}}));
            // SourceCopy makes the recoloured band replace the copy drawn above instead of
            // blending over it.
            graphics.CompositingMode=System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            graphics.DrawImage(source,subject,subject.X,subject.Y,subject.Width,subject.Height,GraphicsUnit.Pixel,converter);
          }
          return image;
        }
      }
    }
    internal static Icon LoadIcon(){
      using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("CyveRel.Icon"))
        using(var icon=new Icon(stream))return (Icon)icon.Clone();
    }
    internal static Image LoadSymbol(){
      using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("CyveRel.Symbol"))
        using(var image=Image.FromStream(stream))return new Bitmap(image);
    }
  }
}
