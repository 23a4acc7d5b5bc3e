/*
 * Exposes one process-wide Unity container, built once in a static constructor. It is configured
 * from the section named by UnityConfigAttribute on this assembly, or "unity" when the attribute
 * is absent. Only the container named "logging" in that section is applied. Any failure is
 * swallowed after an attempt to write it to the Windows event log as an error entry.
 */
using System;
using Microsoft.Practices.Unity;
using Microsoft.Practices.Unity.Configuration;
using System.Reflection;
using System.Diagnostics;
using System.Configuration;

namespace Sellalin.Shared.IoC.Unity
{
  [Serializable]
  [AttributeUsage(AttributeTargets.Assembly)]
  public class UnityConfigAttribute : Attribute
  {
    private string sectionName;

    public String SectionName
    {
      get { return sectionName; }
      set { sectionName = value; }
    }
  }

  public class UnityContainerSingleton
  {
    static UnityContainerSingleton()
    {
      try
      {
        string sectionName = "unity";
        
        Assembly assembly = Assembly.GetExecutingAssembly();
        // Looks only at the assembly holding this code, and the first attribute found wins; a null
        // SectionName is passed on as it is.
        Object[] attributes = Attribute.GetCustomAttributes(assembly, typeof(UnityConfigAttribute), false);
        if (attributes != null && attributes.Length > 0)
        {
          sectionName = ((UnityConfigAttribute)attributes[0]).SectionName;
        }

        // Assigned before the section is read, so a missing section or container leaves Instance
        // as an empty, unconfigured container. A failure in the attribute lookup above leaves it
        // null.
        instance = new UnityContainer();
        UnityConfigurationSection section
          = (UnityConfigurationSection)ConfigurationManager.GetSection(sectionName);
        section.Containers["logging"].Configure(instance);
      }
      catch (Exception ex)
      {
        try
        {
          EventLog.WriteEntry( "Sellalin Print", String.Format( "LogUtil failed initialize logging - err message: {0}", ex.Message ), EventLogEntryType.Error );
        }
        catch
        {
          // the event logging may fail -> language packs are not installed for instance
        }
      }
    }

    private UnityContainerSingleton()
    {
    }

    private static readonly IUnityContainer instance;
    public static IUnityContainer Instance
    {
      get { return instance; }
    }
  }
}
