using System;
using System.IO;
using System.Reflection;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace BrineRia.SharePointExtensions.Visitors
{
    /// <summary><c>WebVisitorFactory</c> object is a factory for site/web visitors.</summary>
	public sealed class WebVisitorFactory
	{
		#region Constructors
        /// <summary>
        /// The constructor is private because the class only offers static factory methods and is
        /// never instantiated.
        /// </summary>
        private WebVisitorFactory()
        { }
		#endregion

		#region Factory building
		/// <summary>Factory method to get a visitor for the webs of a site collection.</summary>
        /// <param name="processor">Processo to be called into the visitor.</param>
        /// <param name="site"><see cref="SPSite"/> Site target to visit.</param>
        /// <returns><see cref="IWebVisitor"/> object to iterate web collection.</returns>
        public static IWebVisitor Create(IWebProcessor processor, SPSite site)
        {
            // A null options argument leaves Incremental and WhatIf at false, because
            // BaseAllWebVisitor copies them only from non-null options.
            return WebVisitorFactory.Create(processor, site, null);
        }


        
        /// <summary>Factory method to get a visitor for the webs of a site collection.</summary>
        /// <param name="processor">Processo to be called into the visitor.</param>
        /// <param name="site"><see cref="SPSite"/> Site target to visit.</param>
        /// <param name="options">Visitor options.</param>
        /// <returns><see cref="IWebVisitor"/> object to iterate web collection.</returns>
        public static IWebVisitor Create(IWebProcessor processor, SPSite site, VisitorOptions options)
        {
			// Both arguments are checked before any visitor is built, so a null processor or site
			// fails here and not later in Run.
			if (processor == null)
			{
				throw new ArgumentNullException("processor", "Missing Site Processor");
			}
			if (site == null)
			{
				throw new ArgumentNullException("site", "Missing Site.");
			}
			
			BaseWebVisitor visitor = null;

			// This visitor does not override DoProcessWeb, so every web in site.AllWebs is handed
			// to the processor.
			visitor = new AllWebsWebVisitor(site, options);
			visitor.Processor = processor;

			return visitor;
		}

        public static IWebVisitor CreateForTemplateId(IWebProcessor processor, SPSite site, Int32 templateId)
        {
            // The null options argument keeps Incremental and WhatIf false.
            return WebVisitorFactory.CreateForTemplate(processor, site, templateId, null);
        }

        public static IWebVisitor CreateForTemplate(IWebProcessor processor, SPSite site, Int32 templateId, VisitorOptions options)
        {
            if (processor == null)
            {
                throw new ArgumentNullException("processor", "Missing Site Processor");
            }
            if (site == null)
            {
                throw new ArgumentNullException("site", "Missing Site.");
            }

            TemplateWebVisitor visitor = null;

            visitor = new TemplateWebVisitor(site, options);
            // A template id of 0 turns the filter off, and TemplateWebVisitor then processes every
            // web.
            visitor.WebTemplateId = templateId;
            visitor.Processor = processor;

            return visitor;
        }

        public static IWebVisitor CreateWithPredicate(IWebProcessor processor, SPSite site, Predicate<SPWeb> predicate)
        {
            return CreateWithPredicate(processor, site, predicate, null);
        }

        public static IWebVisitor CreateWithPredicate(IWebProcessor processor, SPSite site, Predicate<SPWeb> predicate, VisitorOptions options)
        {
            if (processor == null)
            {
                throw new ArgumentNullException("processor", "Missing Site Processor");
            }
            if (site == null)
            {
                throw new ArgumentNullException("site", "Missing Site.");
            }
            
            // A null predicate is accepted, and PredicateWebVisitor then treats every web as a
            // match.
            return new PredicateWebVisitor(site, options)
            {
                Predicate = predicate,
                Processor = processor
            };
        }
		#endregion
	}

	#region WebVisitorOptions
    /// <summary><c>WebVisitorOptions</c> object is a generator options for web visitors.</summary>
    public sealed class WebVisitorOptions : VisitorOptions
    {
        #region Constructors        
		/// <summary>Initializes a new instance of the <c>WebVisitorOptions</c> class with default settings.</summary>
		public WebVisitorOptions()
        {
        }

        /// <summary>Initializes a new instance of the <c>WebVisitorOptions</c> class.</summary>
        /// <param name="parentOptions">Parent options.</param>
        public WebVisitorOptions(VisitorOptions parentOptions)
            : base(parentOptions)
        {
        }
        #endregion
    }
	#endregion
}
