/*
 * Exposes image rendering, worker thread and image cache limits as integer properties of a
 * configuration section. The static constructor loads the section on first use of the type and
 * keeps that one instance in a static field, which callers reach through Settings. When the
 * section is absent, a new instance takes its place, and each property then returns its declared
 * default.
 */
using System;
using System.Configuration;

namespace Sellalin.Exchange.Web.UI.Print
{
    /// <summary>
    /// Rendering and cache limits are read once per AppDomain from the
    /// "sellalin.MwCalendarPrintSettings" section.
    /// </summary>
    public class MwCalendarPrintSettings : ConfigurationSection
    {
        /// <summary>
        /// Shared by every caller in the AppDomain and not reassigned after the static constructor.
        /// </summary>
        private static MwCalendarPrintSettings settings;

        static MwCalendarPrintSettings()
        {
            // The as cast also gives null when the section is registered with another handler
            // type, and that case takes the same fallback below.
            settings = ConfigurationManager.GetSection("sellalin.MwCalendarPrintSettings") as MwCalendarPrintSettings;
            if (settings == null)
            {
                settings = new MwCalendarPrintSettings();
            }
        }

        public static MwCalendarPrintSettings Settings
        {
            get
            {
                return settings;
            }
        }

        /// <summary>
        /// The configuration system converts the string defaults to Int32, so an unset attribute
        /// reads as 1024 here. Attribute text that is not an integer makes loading throw, and since
        /// that happens in the static constructor, every later use of the type fails with
        /// TypeInitializationException.
        /// </summary>
        [ConfigurationProperty("renderImgWidth", DefaultValue = "1024", IsRequired = false)]
        public Int32 RenderImgWidth
        {
            get
            {
                // The getter unboxes the stored value; the cast matches because the property is
                // declared as Int32.
                return (Int32)this["renderImgWidth"];
            }
            set
            {
                this["renderImgWidth"] = value;
            }
        }

        [ConfigurationProperty("renderImgMaxHeight", DefaultValue = "10000", IsRequired = false)]
        public Int32 RenderImgMaxHeight
        {
            get
            {
                return (Int32)this["renderImgMaxHeight"];
            }
            set
            {
                this["renderImgMaxHeight"] = value;
            }
        }

        [ConfigurationProperty("renderImgTimeout", DefaultValue = "120000", IsRequired = false)]
        public Int32 RenderImgTimeout
        {
            get
            {
                return (Int32)this["renderImgTimeout"];
            }
            set
            {
                this["renderImgTimeout"] = value;
            }
        }

        [ConfigurationProperty("renderImgMaxWorkerThreadExecuteCount", DefaultValue = "5", IsRequired = false)]
        public Int32 RenderImgMaxWorkerThreadExecuteCount
        {
            get
            {
                return (Int32)this["renderImgMaxWorkerThreadExecuteCount"];
            }
            set
            {
                this["renderImgMaxWorkerThreadExecuteCount"] = value;
            }
        }

        [ConfigurationProperty("renderImgMaxWorkerThreadQueueCount", DefaultValue = "20", IsRequired = false)]
        public Int32 RenderImgMaxWorkerThreadQueueCount
        {
            get
            {
                return (Int32)this["renderImgMaxWorkerThreadQueueCount"];
            }
            set
            {
                this["renderImgMaxWorkerThreadQueueCount"] = value;
            }
        }

        [ConfigurationProperty("renderImgMaxWorkerThreadWait", DefaultValue = "60000", IsRequired = false)]
        public Int32 RenderImgMaxWorkerThreadWait
        {
            get
            {
                return (Int32)this["renderImgMaxWorkerThreadWait"];
            }
            set
            {
                this["renderImgMaxWorkerThreadWait"] = value;
            }
        }

        [ConfigurationProperty("maxInCacheImages", DefaultValue = "3000", IsRequired = false)]
        public Int32 MaxInCacheImages
        {
            get
            {
                return (Int32)this["maxInCacheImages"];
            }
            set
            {
                this["maxInCacheImages"] = value;
            }
        }

        [ConfigurationProperty("cacheImgExpiration", DefaultValue = "5", IsRequired = false)]
        public Int32 CacheImgExpiration
        {
            get
            {
                return (Int32)this["cacheImgExpiration"];
            }
            set
            {
                this["cacheImgExpiration"] = value;
            }
        }

        [ConfigurationProperty("cacheImgMaxSizeKB", DefaultValue = "85", IsRequired = false)]
        public Int32 CacheImgMaxSizeKB
        {
            get
            {
                return (Int32)this["cacheImgMaxSizeKB"];
            }
            set
            {
                this["cacheImgMaxSizeKB"] = value;
            }
        }
    }
}
