/*
 * Defines an exception base type and four specific exceptions, which the print error page tells
 * apart by type to choose its heading and log level. The four derived types share one shape. Each
 * has the standard constructors, each setting the same HResult, plus an implicit conversion to
 * string and a ToString that writes the class name, message, inner exception and stack trace.
 */
using System;
using System.Text;

namespace Sellalin.Shared
{
  /// <summary>
  /// Base of the add-on's own exceptions; the print pages send these to their error page.
  /// </summary>
  [Serializable]
  public class MwException : Exception
  {
    public MwException() : base()
    {
    }

    public MwException(String message) : base(message)
    {
    }

    public MwException(String message, Exception innerException) :
        base(message, innerException)
    {
    }

    protected MwException(
        System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context) :
        base(info, context)
    {
    }
  }

  [Serializable]
  public class MwEWSFailedException : MwException
  {
    private const string _className = "MwEWSFailedException";
    /// <summary>
    /// The same value appears in all four derived types, so HResult cannot distinguish them; test
    /// the type instead.
    /// </summary>
    const int _hResult = unchecked((int)0x80131600);

    public MwEWSFailedException() : base()
    {
      this.HResult = _hResult;
    }

    public MwEWSFailedException(String message) : base(message)
    {
      this.HResult = _hResult;
    }

    public MwEWSFailedException(String message, Exception innerException) :
        base(message, innerException)
    {
      this.HResult = _hResult;
    }

    /// <summary>
    /// Runs on deserialization: the base restores the serialized fields, and then HResult is set
    /// again.
    /// </summary>
    protected MwEWSFailedException(
        System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context) :
        base(info, context)
    {
      this.HResult = _hResult;
    }


    /// <summary>
    /// Lets the exception be passed wherever a string is expected, giving its ToString text.
    /// Converting a null reference throws NullReferenceException.
    /// </summary>
    public static implicit operator string(MwEWSFailedException ex)
    {
      return ex.ToString();
    }

    /// <summary>
    /// The format is "MwEWSFailedException: msg", then " ---&gt; inner &lt;---" when there is an
    /// inner exception, then a newline and the stack trace once the exception has been thrown. The
    /// name comes from _className, not the runtime type, so a subclass would still print this name.
    /// Example: new MwEWSFailedException("timeout") that was never thrown prints
    /// "MwEWSFailedException: timeout".
    /// </summary>
    public override string ToString()
    {
      StringBuilder sb = new StringBuilder();
      sb.AppendFormat("{0}: {1}", _className, Message);
      if (InnerException != null)
      {
        sb.AppendFormat(" ---> {0} <---", InnerException.ToString());
      }
      if (base.StackTrace != null)
      {
        sb.Append(System.Environment.NewLine);
        sb.Append(base.StackTrace);
      }

      return sb.ToString();
    }

  }

  /// <summary>
  /// Same shape as MwEWSFailedException. The error page shows its invalid-parameters heading for it
  /// and logs it at MID level.
  /// </summary>
  [Serializable]
  public class MwInvalidParameterException : MwException
  {
    private const string _className = "MwInvalidParameterException";
    const int _hResult = unchecked((int)0x80131600);

    public MwInvalidParameterException() : base()
    {
      this.HResult = _hResult;
    }

    public MwInvalidParameterException(String message) : base(message)
    {
      this.HResult = _hResult;
    }

    public MwInvalidParameterException(String message, Exception innerException) :
        base(message, innerException)
    {
      this.HResult = _hResult;
    }

    protected MwInvalidParameterException(
        System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context) :
        base(info, context)
    {
      this.HResult = _hResult;
    }


    public static implicit operator string(MwInvalidParameterException ex)
    {
      return ex.ToString();
    }

    public override string ToString()
    {
      StringBuilder sb = new StringBuilder();
      sb.AppendFormat("{0}: {1}", _className, Message);
      if (InnerException != null)
      {
        sb.AppendFormat(" ---> {0} <---", InnerException.ToString());
      }
      if (base.StackTrace != null)
      {
        sb.Append(System.Environment.NewLine);
        sb.Append(base.StackTrace);
      }

      return sb.ToString();
    }

  }

  /// <summary>
  /// Same shape as MwEWSFailedException. The error page shows its invalid-configuration heading for
  /// it and logs it at MIN level.
  /// </summary>
  [Serializable]
  public class MwLicenseException : MwException
  {
    private const string _className = "MwLicenseException";
    const int _hResult = unchecked((int)0x80131600);

    public MwLicenseException() : base()
    {
      this.HResult = _hResult;
    }

    public MwLicenseException(String message) : base(message)
    {
      this.HResult = _hResult;
    }

    public MwLicenseException(String message, Exception innerException) :
        base(message, innerException)
    {
      this.HResult = _hResult;
    }

    protected MwLicenseException(
        System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context) :
        base(info, context)
    {
      this.HResult = _hResult;
    }


    public static implicit operator string(MwLicenseException ex)
    {
      return ex.ToString();
    }

    public override string ToString()
    {
      StringBuilder sb = new StringBuilder();
      sb.AppendFormat("{0}: {1}", _className, Message);
      if (InnerException != null)
      {
        sb.AppendFormat(" ---> {0} <---", InnerException.ToString());
      }
      if (base.StackTrace != null)
      {
        sb.Append(System.Environment.NewLine);
        sb.Append(base.StackTrace);
      }

      return sb.ToString();
    }

  }

  /// <summary>
  /// Same shape as MwEWSFailedException. The error page shows its server-busy heading for it and
  /// logs it at MID level.
  /// </summary>
  [Serializable]
  public class MwServerBusyException : MwException
  {
    private const string _className = "MwServerBusyException";
    const int _hResult = unchecked((int)0x80131600);

    public MwServerBusyException() : base()
    {
      this.HResult = _hResult;
    }

    public MwServerBusyException(String message) : base(message)
    {
      this.HResult = _hResult;
    }

    public MwServerBusyException(String message, Exception innerException) :
        base(message, innerException)
    {
      this.HResult = _hResult;
    }

    protected MwServerBusyException(
        System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context) :
        base(info, context)
    {
      this.HResult = _hResult;
    }


    public static implicit operator string(MwServerBusyException ex)
    {
      return ex.ToString();
    }

    public override string ToString()
    {
      StringBuilder sb = new StringBuilder();
      sb.AppendFormat("{0}: {1}", _className, Message);
      if (InnerException != null)
      {
        sb.AppendFormat(" ---> {0} <---", InnerException.ToString());
      }
      if (base.StackTrace != null)
      {
        sb.Append(System.Environment.NewLine);
        sb.Append(base.StackTrace);
      }

      return sb.ToString();
    }

  }
}
