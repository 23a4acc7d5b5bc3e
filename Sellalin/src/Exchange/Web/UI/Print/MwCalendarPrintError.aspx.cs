/*
 * Error page for the calendar print views. Page_Load takes the exception stored in Context.Items
 * under "MwCalendarViewException", logs it, picks a localized heading by its type and puts the
 * exception message in the detail label. Render either writes the normal page or, when
 * Context.Items["error2Image"] is "1", replaces the whole response with a JPEG showing the two
 * label texts. If drawing that image fails, the page falls back to normal HTML output.
 * RenderMwScriptPath writes a script URL built from a request header.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using System.Drawing;

namespace Sellalin.Exchange.Web.UI.Print
{
  public class MwCalendarPrintError : System.Web.UI.Page
  {
    protected System.Web.UI.HtmlControls.HtmlForm form1;
    protected System.Web.UI.WebControls.Label lblError;
    protected System.Web.UI.WebControls.Label lblErrorDetail;

    protected void Page_Load(object sender, EventArgs e)
    {
      this.lblError.Text = GlobalRes.Manager.ErrorText;

      // When the item is absent or not an Exception, only the ErrorText heading is set and the
      // detail label is left untouched.
      Exception ex = this.Context.Items["MwCalendarViewException"] as Exception;

      if (ex != null)
      {
        // Every exception is first logged in full at the FULL level. It is then logged again below
        // at a level chosen by type: MIN for EWS, license and unknown failures, and MID for
        // invalid parameters and a busy server.
        Shared.Utils.LogUtil.Log(Logging.LoggingLevel.FULL, ex);
        Shared.Utils.LogUtil.Log(Logging.LoggingLevel.FULL, ex.Source, ex.StackTrace);


        // None of the four tested types derives from another, so the order of these tests does not
        // change the result.
        if (ex is Sellalin.Shared.MwEWSFailedException)
        {
          Shared.Utils.LogUtil.Log(Logging.LoggingLevel.MIN, ex);

          this.lblError.Text = GlobalRes.Manager.ErrorRetrieveResource;
          this.lblErrorDetail.Text = ex.Message;
        }
        else if (ex is Sellalin.Shared.MwInvalidParameterException)
        {
          Shared.Utils.LogUtil.Log(Logging.LoggingLevel.MID, ex);

          this.lblError.Text = GlobalRes.Manager.ErrorInvalidParameters;
          this.lblErrorDetail.Text = ex.Message;
        }
        else if (ex is Sellalin.Shared.MwLicenseException)
        {
          Shared.Utils.LogUtil.Log(Logging.LoggingLevel.MIN, ex);

          this.lblError.Text = GlobalRes.Manager.ErrorInvalidConfiguration;
          this.lblErrorDetail.Text = ex.Message;
        }
        else if (ex is Sellalin.Shared.MwServerBusyException)
        {
          Shared.Utils.LogUtil.Log(Logging.LoggingLevel.MID, ex);

          this.lblError.Text = GlobalRes.Manager.ErrorServerBusy;
          this.lblErrorDetail.Text = ex.Message;
        }
        else
        {
          Shared.Utils.LogUtil.Log(Logging.LoggingLevel.MIN, ex);

          this.lblError.Text = GlobalRes.Manager.ErrorGeneral;
          this.lblErrorDetail.Text = ex.Message;
        }
      }
    }
    
    protected override void Render(HtmlTextWriter writer)
    {
      Shared.Utils.LogUtil.Log(Logging.LoggingLevel.FULL, "MwCalendarPrintError.Render", "method start");

      string error2Image = (string)this.Context.Items["error2Image"];
      Shared.Utils.LogUtil.Log(Logging.LoggingLevel.FULL, "MwCalendarPrintError.Render", String.Format("error2Image: {0}", error2Image ));

      // In image mode the response is cleared and closed once the JPEG is written. The return
      // skips base.Render, so no HTML follows the image bytes.
      if ( error2Image != null && error2Image == "1" )
      {
        Bitmap errBmp = null;
        try
        {
          errBmp = this.BuildErrorImage(this.lblError.Text, this.lblErrorDetail.Text);

          this.Response.Clear();
          this.Response.ContentType = "image/jpeg";
          errBmp.Save( Response.OutputStream, System.Drawing.Imaging.ImageFormat.Jpeg );
          Response.OutputStream.Flush();
          Response.OutputStream.Close();
          return;
        }
        catch (Exception ex)
        {
          // After logging, control falls through to base.Render, so the client gets the HTML error
          // page instead of an image. The bitmap is still disposed in finally.
          Shared.Utils.LogUtil.Log(Logging.LoggingLevel.MIN, "MwCalendarPrintError.Render", ex.Message);
          Shared.Utils.LogUtil.Log(Logging.LoggingLevel.MIN, "MwCalendarPrintError.Render", ex.Message);
          Shared.Utils.LogUtil.Log(Logging.LoggingLevel.FULL, ex.Source, ex.StackTrace);
        }
        finally
        {
          if (errBmp != null)
          {
            errBmp.Dispose();
          }
        }
      }

      base.Render(writer);
    }

    // Mono's libgdiplus lays out text through pango, which is not safe when two threads draw
    // text at once, so the error images are drawn one request at a time.
    private static readonly object drawLock = new object();

    /// <summary>
    /// The caller owns and must dispose the returned bitmap. Its size is the configured render
    /// width by 39 pixels. The icon sits at (2,2), the 14-point heading at (50,2) and the 10-point
    /// detail 22 pixels lower at (50,24). Text running past the bitmap's edge is clipped.
    /// </summary>
    protected System.Drawing.Bitmap BuildErrorImage( String errorMsg, String errDetail )
    {
      Shared.Utils.LogUtil.Log(Logging.LoggingLevel.FULL, "MwCalendarPrintError.BuildErrorImage", "method start");

      Bitmap ret = new Bitmap(MwCalendarPrintSettings.Settings.RenderImgWidth, 39);
      // The lock covers only the using block that draws, not the bitmap allocation above or the
      // logging below.
      lock (drawLock)
      using (Graphics gr = Graphics.FromImage(ret))
      {
        gr.Clear(Color.White);

        Bitmap formExclamationImg = Sellalin.Exchange.Web.UI.GlobalRes.Manager.MwFormExclaimBitmap;
        gr.DrawImageUnscaled(formExclamationImg, new Point(2, 2));

        using (SolidBrush brush = new SolidBrush(Color.Black))
        {
          float left = 50;
          float top = 2;

          using (StringFormat stringFormat = new StringFormat())
          {
            using (System.Drawing.Font headingFont = new Font("Arial", 14))
            {
              gr.DrawString(errorMsg, headingFont, brush, left, top, stringFormat);
            }
            top += 22;
            using (System.Drawing.Font detailFont = new Font("Arial", 10))
            {
              gr.DrawString(errDetail, detailFont, brush, left, top, stringFormat);
            }
          }
        }
      }

      Shared.Utils.LogUtil.Log(Logging.LoggingLevel.FULL, "MwCalendarPrintError.BuildErrorImage", "method end");

      return ret;
    }

    /// <summary>
    /// Writes path, a slash, the header prefix and the filename straight to the response. A
    /// non-empty path gets one trailing slash if it lacks one, a null path or filename counts as
    /// empty, and the MW_CsmPrefix header is cut to at most 5 characters. Example: path "js",
    /// header "v12345x" and filename "a.js" give "js/v1234a.js".
    /// </summary>
    public void RenderMwScriptPath(string path, string filename)
    {
      string csmPath = path ?? "";
      csmPath = csmPath.Length != 0 && '/' != csmPath[csmPath.Length - 1] ? csmPath + "/" : csmPath;
      string prefix = Request.Headers["MW_CsmPrefix"] ?? "";
      prefix = prefix.Length > 5 ? prefix.Substring(0, 5) : prefix;

      csmPath += prefix;

      csmPath += filename ?? "";
      this.Response.Output.Write(csmPath);
    }

  }
}
