using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Security;
using BrineRia.Common.Logging;
using BrineRia.Common.Utils;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;

namespace BrineRia.SharePointExtensions.Visitors
{
    /// <summary><c>SiteVisitorFactory</c> object is a factory for site/web visitors.</summary>
    public sealed class SiteVisitorFactory
	{
        #region Constructors
        /// <summary>
        /// Only static factory methods are exposed.
        /// </summary>
        private SiteVisitorFactory() { }
		#endregion
	
		#region Factory building
        /// <summary>Factory method to get a visitor for a sites collectin on WebApplication.</summary>
        /// <param name="processor">Site processor.</param>
        /// <param name="targetObject">Target object to be visited (SPWebApplication or SPSite)</param>
        /// <returns><see cref="ISiteVisitor"/> object to iterate sites collection.</returns>
        public static ISiteVisitor CreateFromObject(ISiteProcessor processor, object targetObject)
        {
            // Dispatches on the runtime type. Any type other than SPWebApplication or SPSite
            // throws a VisitorException.
            if (targetObject == null)
            {
                throw new ArgumentNullException("targetObject", "Missing Target Object");
            }
            if (targetObject is SPWebApplication)
            {
                // The cast binds the typed overload at compile time. Without it, this call would
                // select the object overload again and recurse.
                return CreateFromObject(processor, (SPWebApplication)targetObject);
            }
            if (targetObject is SPSite)
            {
                return CreateFromObject(processor, (SPSite)targetObject);
            }
            throw new VisitorException("Olny SPWebApplication ans SPSite objects are supported.");
        }
        /// <summary>Factory method to get a visitor for a sites collectin on WebApplication.</summary>
        /// <param name="processor">Site processor.</param>
        /// <param name="targetObject"><see cref="SPWebApplication"/>target WebApplication to visit.</param>
        /// <returns><see cref="ISiteVisitor"/> object to iterate sites collection.</returns>
        public static ISiteVisitor CreateFromObject(ISiteProcessor processor, SPWebApplication targetObject)
		{
			if (targetObject == null)
			{
				throw new ArgumentNullException("targetObject", "Missing WebApplication.");
			}

            BaseSiteVisitor visitor = null;

            // Walks every site collection of the web application.
            visitor = new WebApplicationSitesWalker(targetObject);

            visitor.Processor = processor;

            return visitor;
		}

        /// <summary>Factory method to get a visitor for a single site collection.</summary>
        /// <param name="processor">Site processor.</param>
        /// <param name="targetObject"><see cref="SPSite"/>target site to visit.</param>
        /// <returns><see cref="ISiteVisitor"/> object to iterate sites collection.</returns>
        public static ISiteVisitor CreateFromObject(ISiteProcessor processor, SPSite targetObject)
        {
            if (targetObject == null)
            {
                throw new ArgumentNullException("targetObject", "Missing Site.");
            }

            BaseSiteVisitor visitor = null;

            // Visits only the given site collection.
            visitor = new SiteObjectSiteVisitor(targetObject);

            visitor.Processor = processor;

            return visitor;
        }

        /// <summary>Factory method to get a visitor for a sites collectin on WebApplication.</summary>
        /// <param name="processor">Site processor.</param>
		/// <param name="options">Visitor options.</param>
        /// <returns><see cref="ISiteVisitor"/> object to iterate sites collection.</returns>
        public static ISiteVisitor CreateFromOptions(ISiteProcessor processor, SiteVisitorOptions options)
		{
            // A null options value or an unlisted subtype matches no branch and ends in the "No
            // Visitor available" exception.
            BaseSiteVisitor visitor = null;

            if (options is ContentDbSiteVisitorOptions)
			{
                visitor = new ContentDbSiteVisitor((ContentDbSiteVisitorOptions)options);
			}
            else if (options is AllSiteVisitorOptions)
            {
                // With no Url, the content-server-wide visitor is used. With a Url, the visitor
                // for that URL is used.
                if (((AllSiteVisitorOptions)options).Url == null)
                {
                    visitor = new AllContentServerSiteVisitor((AllSiteVisitorOptions)options);
                }
                else
                {
                    visitor = new AllSitesSiteVisitor((AllSiteVisitorOptions)options);
                }
            }
            else if (options is SingleSiteVisitorOptions)
			{
                visitor = new SingleSiteVisitor((SingleSiteVisitorOptions)options);
			}
            else if (options is FileSiteVisitorOptions)
            {
                visitor = new FileSitesSiteVisitor((FileSiteVisitorOptions)options);
            }
            else if (options is IndexSiteVisitorOptions)
            {
                visitor = new SiteIndexSiteVisitor((IndexSiteVisitorOptions)options);
            }

            if (visitor == null)
            {
                throw new VisitorException("No Visitor available");
            }            
            visitor.Processor = processor;

            return visitor;
        }

        /// <summary>Factory method to get a visitor for a sites collectin on WebApplication based on Command Line options.</summary>
        /// <param name="processor">Site processor.</param>
        /// <param name="args">Command line arguments to be parsed.</param>
        /// <returns><see cref="ISiteVisitor"/> object to iterate sites collection.</returns>
        public static ISiteVisitor CreateFromArgs(ISiteProcessor processor, string[] args)
        {
            // Uses a fresh parser, so no options registered elsewhere take part.
            BrineRia.Common.Utils.Args.CmdLineParser optParser = new BrineRia.Common.Utils.Args.CmdLineParser();
            return CreateFromArgs(processor, args, optParser);
        }

        /// <summary>Factory method to get a visitor for a sites collectin on WebApplication based on Command Line options.</summary>
        /// <param name="processor">Site processor.</param>
        /// <param name="args">Command line arguments to be parsed.</param>
        /// <param name="cmdParser">Command line parser.</param>
        /// <returns><see cref="ISiteVisitor"/> object to iterate sites collection.</returns>
        public static ISiteVisitor CreateFromArgs(ISiteProcessor processor, string[] args, BrineRia.Common.Utils.Args.CmdLineParser cmdParser)
        {
            if (cmdParser == null)
            {
                throw new ArgumentNullException("cmdParser", "Missing CommandParser");
            }

            // Options must be registered before Parse so that their values are filled in. Each has
            // a short and a long name.
            BrineRia.Common.Utils.Args.StringOption operationOpt = cmdParser.AddStringOption("o", "operation");
            BrineRia.Common.Utils.Args.StringOption urlOpt      = cmdParser.AddStringOption("u", "url");

            BrineRia.Common.Utils.Args.StringOption listOpt     = cmdParser.AddStringOption( "l", "list");
            BrineRia.Common.Utils.Args.StringOption columnOpt   = cmdParser.AddStringOption("c", "column");
            BrineRia.Common.Utils.Args.StringOption fileOpt     = cmdParser.AddStringOption("f", "file");
            BrineRia.Common.Utils.Args.StringOption viewOpt     = cmdParser.AddStringOption("v", "view");


            BrineRia.Common.Utils.Args.StringOption csOpt       = cmdParser.AddStringOption("db", "database");
            BrineRia.Common.Utils.Args.BooleanOption whatOpt    = cmdParser.AddBooleanOption("w", "whatif");

            BrineRia.Common.Utils.Args.BooleanOption incOpt = cmdParser.AddBooleanOption("i", "incremental");


            try
            {
                // Parser errors are rewrapped with the parser message included.
                cmdParser.Parse(args);
            }
            catch (Exception ex)
            {
                throw new VisitorException(String.Format("Error in parsing options ({0}).", ex.Message), ex);
            }

            try
            {
                SiteVisitorOptions opt = null;

                // Modes are matched case-insensitively, and each accepts a short or a long name.
                switch (operationOpt.Value.ToLower())
                {
                    case "d":
                    case "db":
                        opt = new ContentDbSiteVisitorOptions();
                        opt.Url = urlOpt.Value;
                        ((ContentDbSiteVisitorOptions)opt).DbName = csOpt.Value;
                        break;
                    case "a":
                    case "all":
                        opt = new AllSiteVisitorOptions();
                        opt.Url = urlOpt.Value;
                        break;
                    case "s":
                    case "site":
                        opt = new SingleSiteVisitorOptions();
                        opt.Url = urlOpt.Value;
                        break;
                    case "f":
                    case "file":
                        // File mode reads only the path. No Url is set here.
                        opt = new FileSiteVisitorOptions();
                        ((FileSiteVisitorOptions)opt).FilePath = fileOpt.Value;
                        break;
                    case "i":
                    case "index":
                        // IndexId is never set from arguments, so index mode always walks the list
                        // rather than a single item.
                        opt = new IndexSiteVisitorOptions();
                        opt.Url = urlOpt.Value;
                        ((IndexSiteVisitorOptions)opt).ListName = listOpt.Value;
                        ((IndexSiteVisitorOptions)opt).ViewName = viewOpt.Value;
                        ((IndexSiteVisitorOptions)opt).Column = columnOpt.Value;
                        break;
                    default:
                        throw new VisitorException(String.Format("Operation mode '{0}' unknown", operationOpt.Value));
                }

                // WhatIf and Incremental apply to every mode.
                opt.WhatIf = whatOpt.Value;
                opt.Incremental = incOpt.Value;
                return CreateFromOptions(processor, opt);


            }
            catch (Exception ex)
            {
                // Every failure in this block, including unknown modes and the VisitorException
                // from CreateFromOptions, is wrapped again with its message appended.
                throw new VisitorException("Error parsing command arguments." + ex.Message, ex);
            }
        }


        /// <summary>Factory method to get a visitor for a sites collectin on WebApplication based on a dictionary of options.</summary>
        /// <param name="processor">Site processor.</param>
        /// <param name="optionsDict">Dictionary of options.</param>
        /// <returns><see cref="ISiteVisitor"/> object to iterate sites collection.</returns>
        public static ISiteVisitor CreateFromDictionary(ISiteProcessor processor, System.Collections.IDictionary optionsDict)
        {
            SiteVisitorOptions opt = null;
            string operation = null;
            
            try
            {
                opt = null;

                // A missing operation key yields an empty string, which falls into the
                // unknown-mode branch. The key here is "op", not the "o" used on the command line.
                // Unlike CreateFromArgs, the match is case-sensitive.
                operation = GetValueFromDictionary(optionsDict, "op", "operation", string.Empty);

                switch (operation)
                {
                    case "d":
                    case "db":
                        opt = new ContentDbSiteVisitorOptions();
                        ((ContentDbSiteVisitorOptions)opt).DbName = GetValueFromDictionary(optionsDict, "db", "database", string.Empty);
                        break;
                    case "a":
                    case "all":
                        opt = new AllSiteVisitorOptions();
                        break;
                    case "s":
                    case "site":
                        opt = new SingleSiteVisitorOptions();
                        break;
                    case "f":
                    case "file":
                        opt = new FileSiteVisitorOptions();
                        ((FileSiteVisitorOptions)opt).FilePath = GetValueFromDictionary(optionsDict, "f", "file", string.Empty);
                        break;
                    case "i":
                    case "index":
                        // An absent view yields "" rather than null. GetDataItems treats "" as no
                        // view at all, not as the default view.
                        opt = new IndexSiteVisitorOptions();
                        ((IndexSiteVisitorOptions)opt).ListName = GetValueFromDictionary(optionsDict, "l", "list", string.Empty);
                        ((IndexSiteVisitorOptions)opt).ViewName = GetValueFromDictionary(optionsDict, "v", "view", string.Empty);
                        ((IndexSiteVisitorOptions)opt).Column = GetValueFromDictionary(optionsDict, "c", "column", string.Empty);
                        break;
                    default:
                        throw new VisitorException(String.Format("Operation mode '{0}' unknown", operation));
                }

                // Url is read for every mode, including file mode, and is null when absent.
                opt.Url = GetValueFromDictionary(optionsDict, "u", "url", (string)null);
                opt.WhatIf = GetValueFromDictionary(optionsDict, "w", "whatif", false);
                // Here "i" is the incremental flag key. It is unrelated to the "i" operation
                // value.
                opt.Incremental = GetValueFromDictionary(optionsDict, "i", "incremental", false);

                return CreateFromOptions(processor, opt);

            }
            catch (Exception ex)
            {
                throw new VisitorException("Error parsing command arguments." + ex.Message, ex);
            }
        }

        /// <summary>
        /// Absent keys yield null, which lets the bool overload tell "missing" apart from "false".
        /// </summary>
        private static object GetValueFromDictionary(System.Collections.IDictionary optionsDict, string opt1, string opt2)
        {
            return GetValueFromDictionary(optionsDict, opt1, opt2, (object)null);
            
        }

        /// <summary>
        /// The short key wins when both keys are present, and a null key name is skipped. A key
        /// that is present with a null value returns null, not the default. A null dictionary
        /// throws a NullReferenceException, which callers wrap.
        /// </summary>
        private static object GetValueFromDictionary(System.Collections.IDictionary optionsDict, string opt1, string opt2, object defaultValue)
        {
            if (opt1 != null && optionsDict.Contains(opt1))
            {
                return optionsDict[opt1];
            }
            else if (opt2 != null && optionsDict.Contains(opt2))
            {
                return optionsDict[opt2];
            }
            else
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Non-string values are converted with ToString, e.g. 5 gives "5". A stored null returns
        /// null even when a default is given.
        /// </summary>
        private static string GetValueFromDictionary(System.Collections.IDictionary optionsDict, string opt1, string opt2, string defaultValue)
        {
            object value = GetValueFromDictionary(optionsDict, opt1, opt2, (object)defaultValue);

            if (value is string)
            {
                return (string)value;
            }
            else if (value != null)
            {
                return value.ToString();
            }
            else
            {
                return (string)null;
            }
        }

        /// <summary>
        /// Strings go through Convert.ToBoolean, so "True" or "false" in any case work and "yes"
        /// throws a FormatException. Numbers map non-zero to true.
        /// </summary>
        private static bool GetValueFromDictionary(System.Collections.IDictionary optionsDict, string opt1, string opt2, bool defaultValue)
        {
            object value = GetValueFromDictionary(optionsDict, opt1, opt2); 

            if (value is bool)
            {
                return (bool)value;
            }
            else if (value != null)
            {
                return System.Convert.ToBoolean(value);
            }
            else
            {
                return defaultValue;
            }
        }
		#endregion
	}

	#region SiteVisitorOptions
	/// <summary>Base options for site visitors options.</summary>
    public abstract class SiteVisitorOptions : VisitorOptions
	{
        #region Field and Proerties
        private String m_url;
		

        /// <summary>Optional target URL.</summary>
        public String Url
        {
            get { return m_url; }
            set { m_url = value; }
        }
		#endregion

		#region Costructors
        /// <summary>
        /// The internal constructor restricts subclasses to this assembly.
        /// </summary>
        internal SiteVisitorOptions()
        {  }
		#endregion
	}

    /// <summary><c>AllSiteVisitorOptions</c> object is a generator options for sites collectin on WebApplication
    /// or just on url defined.</summary>
    public sealed class AllSiteVisitorOptions : SiteVisitorOptions
	{
		#region Fields and Properties
        private String m_pattern;
               

		/// <summary>Sites URL pattern.</summary>
		public String UrlPattern
		{
			get { return m_pattern; }
			set { m_pattern = value; }
		}
        #endregion
        
        #region Constructors
        /// <summary>Initializes a new instance of the <c>AllSiteVisitorOptions</c> class.</summary>
		public AllSiteVisitorOptions()
		{
		}		
		#endregion
	}

	/// <summary><c>ContentDbSiteVisitorOptions</c> object is a generator options for sites collectin in a content database.</summary>
    public sealed class ContentDbSiteVisitorOptions : SiteVisitorOptions
	{
		#region Fields and Properties
        private string m_dbName;
        
		/// <summary>Database name containing sites collection.</summary>
		public string DbName
		{
			get { return m_dbName; }
			set { m_dbName = value; }
		}		
		#endregion
		
		#region Constructors
		/// <summary>Initializes a new instance of the <c>ContentDbSiteVisitorOptions</c> class.</summary>
		public ContentDbSiteVisitorOptions()
		{
		}		
		#endregion
	}    

    /// <summary><c>SingleSiteVisitorOptions</c> object is a generator options for a single SPSite.</summary>
    public sealed class SingleSiteVisitorOptions : SiteVisitorOptions
    {
        #region Fields and Properties
        private bool m_allowSubwebs;
        /// <summary>
        /// URL verification is on unless turned off.
        /// </summary>
        private bool m_verifyUrl = true;        
        
        /// <summary>Verify if specified URL is a valid site.</summary>
        public bool VerifyUrl
        {
            get { return m_verifyUrl; }
            set { m_verifyUrl = value; }
        }

        /// <summary>Allow a valid SPWeb as site url.</summary>
        public bool AllowSubwebs
        {
            get { return m_allowSubwebs; }
            set { m_allowSubwebs = value; }
        }
        #endregion

        #region Constructors        
        public SingleSiteVisitorOptions()
        {
        }
        #endregion
    }

    /// <summary><c>FileSiteVisitorOptions</c> object is a generator options for a text file listing sites URL.</summary>
    public sealed class FileSiteVisitorOptions : SiteVisitorOptions
    {
        #region Fields and Properties
        private string m_siteFile;
        private bool m_allowSubwebs;
        private bool m_verifyUrl = true;

        /// <summary>Text File path containinga list of site urls (one url per line).</summary>
        public string FilePath
        {
            get { return m_siteFile; }
            set { m_siteFile = value; }
        }

        /// <summary>Verify if specified URL is a valid site.</summary>
        public bool VerifyUrl
        {
            get { return m_verifyUrl; }
            set { m_verifyUrl = value; }
        }

        /// <summary>Allow a valid SPWeb as site url.</summary>
        public bool AllowSubwebs
        {
            get { return m_allowSubwebs; }
            set { m_allowSubwebs = value; }
        }
        #endregion
        
        #region Constructors
        public FileSiteVisitorOptions()
        {
        }
        #endregion
    }

    /// <summary><c>IndexSiteVisitorOptions</c> object is a generator options for a list indexing sites URL.</summary>
    public sealed class IndexSiteVisitorOptions : SiteVisitorOptions
    {
        #region Fields and Properties
        private string m_listName;
        private string m_viewName;
        private string m_urlColumn;
        private int m_indexId;

        /// <summary>List of the index of sites (optional).</summary>
        public string ListName
        { get { return m_listName; } set { m_listName = value; } }

        /// <summary>View of the index list (optional).</summary>
        public string ViewName
        { get { return m_viewName; } set { m_viewName = value; } }

        /// <summary>Column of the index list containing site urls.</summary>
        public string Column
        {
            get { return m_urlColumn; }

            set { m_urlColumn = value; }
        }

        /// <summary>Index identifier.</summary>
        public int IndexId
        {
            get { return m_indexId; }
            // Zero, the default, means the whole index list is visited.
            set { m_indexId = value; }
        }
        #endregion

        #region Constructors
        public IndexSiteVisitorOptions()
        {
        }
        #endregion
    }
	#endregion

	#region Exceptions
	/// <summary>Exception thrown when an error occurs in iterating a collection.</summary>
	[Serializable]
	public class VisitorException : Exception
	{
		/// <summary>Initialize a new instance of the <see cref="VisitorException"/> class.</summary>
		public VisitorException() : base()
		{ }
		
		/// <summary>Initialize a new instance of the <see cref="VisitorException"/> class.</summary>
		/// <param name="msg">Message</param>
		public VisitorException(String msg) : base(msg)
		{ }

		/// <summary>Initialize a new instance of the <see cref="VisitorException"/> class.</summary>
		/// <param name="msg">Message</param>
		/// <param name="ex">Exception</param>
		public VisitorException(String msg, Exception ex) : base(msg, ex)
		{ }

        /// <summary>Initialize a new instance of the <see cref="VisitorException"/> class.</summary>
        /// <param name="info">Serialization info</param>
        /// <param name="ctx">Streaming context</param>
        protected VisitorException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext ctx) : base(info, ctx)
        { }
	}

	/// <summary>Exception thrown to abort the loop.</summary>
	[Serializable]
	public class AbortVisitorException : VisitorException
	{
		/// <summary>Initialize a new instance of the <see cref="AbortVisitorException"/> class.</summary>
		public AbortVisitorException() : base()
		{ }
		
		/// <summary>Initialize a new instance of the <see cref="AbortVisitorException"/> class.</summary>
		/// <param name="msg">Message</param>
		public AbortVisitorException(String msg) : base(msg)
		{ }

		/// <summary>Initialize a new instance of the <see cref="AbortVisitorException"/> class.</summary>
		/// <param name="msg">Message</param>
		/// <param name="ex">Exception</param>
		public AbortVisitorException(String msg, Exception ex) : base(msg, ex)
		{ }

        /// <summary>Initialize a new instance of the <see cref="AbortVisitorException"/> class.</summary>
        /// <param name="info">Serialization info</param>
        /// <param name="ctx">Streaming context</param>
        protected AbortVisitorException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext ctx)
            : base(info, ctx)
        { }
    }
	#endregion
    #region VisitorStatus
    /// <summary>Contains visiting execution details.</summary>
    public sealed class VisitorStatus
    {
        /// <summary>
        /// Logger used when no log is supplied.
        /// </summary>
        private const String DefaultLogName = "BrineRia.Visitor";
        private readonly ILog m_log;
        private int m_estimatedSites;
        private int m_processedSites;
        private int m_updatedSites;
        private int m_updatedItems;

        internal VisitorStatus()
        {
            this.m_log = LogFactory.GetLogger(VisitorStatus.DefaultLogName);
        }

        internal VisitorStatus(ILog log)
        {
            // A null log falls back to the default logger instead of leaving m_log null.
            if (log != null)
            {
                this.m_log = log;
            }
            else
            {
                this.m_log = LogFactory.GetLogger(VisitorStatus.DefaultLogName);
            }
        }

        /// <summary>Current application Log.</summary>

        public ILog Log
        {
            get { return this.m_log; }
        }

        /// <summary>Estimated objects.</summary>
        public int EstimatedObjects
        {
            get { return this.m_estimatedSites; }
            // Visitors overwrite this once they know the real count, e.g. the number of list
            // items.
            internal set { this.m_estimatedSites = value; }
        }

        /// <summary>Objects already processed.</summary>
        public int ProcessedObjects
        {
            get { return this.m_processedSites; }
            internal set { this.m_processedSites = value; }
        }

        /// <summary>Indicates the number of web updated.</summary>
        public int UpdatedSites
        {
            get { return this.m_updatedSites; }
            set { this.m_updatedSites = value; }
        }

        /// <summary>Indicates the number of items updated.</summary>
        public int UpdatedItems
        {
            get { return this.m_updatedItems; }
            internal set { this.m_updatedItems = value; }
        }

        /// <summary>Add an update for a new processed site.</summary>
        public void IncrementProcessedSite()
        {
            this.IncrementProcessedSite((string)null);
        }

        /// <summary>Add an update for a new processed site.</summary>
        public void IncrementProcessedSite(String url)
        {
            // Only logged when an estimate exists, which keeps the division below from using a
            // zero estimate.
            if (this.m_log.IsInfoEnabled && this.m_estimatedSites > 0)
            {
                // Computed before the increment, so it reports the share finished before this site
                // while the text numbers this site. E.g. 3 processed of 10 logs 30 with "4. of 10
                // sites".
                Int32 progress = (Int32)(((Single)this.m_processedSites / (Single)this.m_estimatedSites) * 100);
                this.m_log.Info(new ProgressLogObject(progress, String.Format("{0}. of {1} sites :{2}", this.m_processedSites + 1, this.m_estimatedSites, url)));
            }
            this.m_processedSites++;
        }

        /// <summary>Start visiting.</summary>
        internal void Started()
        {
            this.Started(null);
        }

        /// <summary>Start visiting.</summary>
        internal void Started(String message)
        {
            if (this.m_log.IsInfoEnabled)
            {
                String msg = ((message == null) ? String.Format("Started {0} sites ", this.m_estimatedSites) : message);
                this.m_log.Info(new ProgressLogObject(0, msg));
            }
        }

        /// <summary>End visiting.</summary>
        internal void Finished()
        {
            if (this.m_log.IsInfoEnabled)
            {
                this.m_log.Info(new ProgressLogObject(100, String.Format("FINISHED {0} sites ", this.m_processedSites, this.m_estimatedSites)));
            }
        }


        /// <summary>Add an update for a new updated site.</summary>
        public void AddUpdatedSite(int usercount)
        {
            // Only calls with a positive count mark a site as updated. The count is added to the
            // updated items.
            if (usercount > 0)
            {
                this.m_updatedSites++;
                this.m_updatedItems += usercount;
            }
        }

        /// <summary>Percentage of processed sites over the estimated ones.</summary>
        public float SuccessRate
        {
            get
            {
                // Float division does not throw. With a zero estimate the result is NaN for 0/0
                // and Infinity otherwise.
                return ((Single)this.m_processedSites / (Single)this.m_estimatedSites) * 100;
            }
        }

        /// <summary>Percentage of updated sites.</summary>
        public float UpdateRate
        {
            get
            {
                // Before anything is processed, the estimate is used as the denominator. The same
                // float division rules apply.
                if (this.m_processedSites == 0)
                {
                    return ((Single)this.m_updatedSites / (Single)this.m_estimatedSites) * 100;

                }
                return ((Single)this.m_updatedSites / (Single)this.m_processedSites) * 100;
            }
        }
    }
    #endregion
}
