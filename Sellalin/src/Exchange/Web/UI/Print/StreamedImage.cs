/*
 * Keeps an Image together with the Stream it was decoded from, because GDI+ reads from that stream
 * for as long as the image lives. Dispose releases the image first and then closes the stream, and
 * a second call does nothing. If decoding throws, no object exists to dispose, so the stream is
 * left to the caller.
 */
using System;

using System.Drawing;
using System.IO;

namespace Sellalin.Exchange.Web.UI.Print
{
  class StreamedImage : IDisposable
  {
    private Stream stream = null;
    private Image image = null;
		
	public StreamedImage( Stream stream )
    {
      this.stream = stream;
	  this.image = Image.FromStream(stream, false);
	}

	public Image Image 
	{ 
	  get { return this.image; } 
	}

	public Stream Stream 
	{ 
	  get { return this.stream; } 
	}

	public void Dispose()
	{
	  if( this.image != null )
	  {
	    this.image.Dispose();
		this.image = null;
	  }
	  if( this.stream != null )
	  {
	    this.stream.Close();
		this.stream = null;
	  }
	}
  }
}
