/*
 * Builds ListItemVisitor instances, the only item visitor type created here. A visitor can be made
 * from a list object, from options plus a web, or from command-line arguments. Each path assigns
 * the given processor before returning the visitor as IItemVisitor. Input that cannot be mapped to
 * a list visitor ends in ArgumentNullException or VisitorException.
 */
using System;
using BrineRia.Common.Logging;
using BrineRia.Common.Utils.Args;
using Microsoft.SharePoint;

namespace BrineRia.SharePointExtensions.Visitors
{
    /// <summary>
    /// Factory class for Item Visitors.
    /// </summary>
    public sealed class ItemVisitorFactory
    {
        #region Constructors
        /// <summary>
        /// Private, so no instance can be created; every member is static.
        /// </summary>
        private ItemVisitorFactory() { }
        #endregion


        #region Create

        /// <summary>
        /// Creates an Item Visitor for the given target object.
        /// </summary>
        /// <param name="processor"></param>
        /// <param name="targetObject"></param>
        /// <returns></returns>
        public static IItemVisitor CreateFromObject(IItemProcessor processor, object targetObject)
        {
            if (processor == null)
                throw new ArgumentNullException("processor", "Missing Site Processor");
            if (targetObject == null)
                throw new ArgumentNullException("targetObject", "Missing Target Object");

            // Only an SPList target is passed on, through the cast, to the typed overload. Any
            // other type raises VisitorException.
            if (targetObject is SPList) return CreateFromObject(processor, (SPList)targetObject);

            throw new VisitorException("Only SPList objects are supported.");
        }

        public static IItemVisitor CreateFromObject(IItemProcessor processor, SPList targetObject)
        {
            // Null options let ListItemVisitor create default options and take the list's title as
            // ListName.
            return CreateFromObject(processor, targetObject, null);
        }

        public static IItemVisitor CreateFromObject(IItemProcessor processor, SPList targetObject, ListItemVisitorOptions options)
        {
            if (processor == null)
                throw new ArgumentNullException("processor", "Missing Site Processor");
            if (targetObject == null)
                throw new ArgumentNullException("targetObject", "Missing List.");

            BaseItemVisitor visitor = null;

            visitor = new ListItemVisitor(targetObject, options);
            visitor.Processor = processor;
            return visitor;
        }

        public static IItemVisitor CreateFromOptions(IItemProcessor processor, SPWeb web, ItemVisitorOptions options)
        {
            BaseItemVisitor visitor = null;
            // Only ListItemVisitorOptions and types derived from it produce a visitor. Null
            // options, or any other ItemVisitorOptions type, end in VisitorException. web is
            // passed through as given and may be null.
            if (options is ListItemVisitorOptions)
            {
                visitor = new ListItemVisitor(web, (ListItemVisitorOptions)options);
            }
            if (visitor == null) throw new VisitorException("No Visitor available");
            visitor.Processor = processor;
            return visitor;
        }

        public static IItemVisitor CreateFromArgs(IItemProcessor processor, string[] args)
        {
            CmdLineParser parser = new CmdLineParser();
            parser.AddStringOption("o", "operation"); //obsolete
            StringOption urlOption = parser.AddStringOption("u", "url");

            StringOption listOption = parser.AddStringOption("l", "list");
            StringOption viewOption = parser.AddStringOption("v", "view");
            StringOption queryOption = parser.AddStringOption("q", "query");
            StringOption scopeOption = parser.AddStringOption("s", "scope");

            BooleanOption whatifOption = parser.AddBooleanOption("w", "whatif");
            BooleanOption incrementalOption = parser.AddBooleanOption("i", "incremental");

            parser.AddOption(new StringArrayOption("d", "data"));
            //additional options
            try
            {
                // Parser errors are rethrown as VisitorException carrying the parser's message.
                parser.Parse(args);
            }
            catch (Exception ex)
            {
                throw new VisitorException(string.Format("Error in parsing options ({0}).", ex.Message), ex);
            }

            try
            {
                ListItemVisitorOptions listOptions = null;
                listOptions = new ListItemVisitorOptions();

                listOptions.ListName = listOption.Value;
                listOptions.ViewName = viewOption.Value;
                listOptions.Query = queryOption.Value;
                listOptions.Scope = scopeOption.Value;
                listOptions.WhatIf = whatifOption.Value;
                listOptions.Incremental = incrementalOption.Value;

                BaseItemVisitor visitor = null;
                // No web is passed; the visitor gets only the -u URL. It opens the site itself
                // when Run is called and disposes it afterwards.
                visitor = new ListItemVisitor((SPWeb)null, listOptions);
                visitor.WebUrl = urlOption.Value;
                visitor.Processor = processor;

                return visitor;
            }
            catch (Exception ex)
            {
                // Any failure while the visitor is built is rethrown as VisitorException, with the
                // original message appended.
                throw new VisitorException("Error parsing command arguments." + ex.Message, ex);
            }
        }
        #endregion
    }
}
