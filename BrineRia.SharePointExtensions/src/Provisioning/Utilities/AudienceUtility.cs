/*
 * Converts SharePoint target-audience values between their stored text form and three arrays
 * (global audience IDs, distribution-list names, SharePoint group names), and reads or writes that
 * text on web parts, navigation nodes and list items. The stored form is three sections joined by
 * ";;", and each section uses its own separator. GetAudienceIDsFromText parses this form and also
 * accepts an older form with quoted IDs. GetAudienceIDsAsText builds the ";;" form, joining each
 * section through GetSelectedAudiencesIDsTextRepresentation and GetAudienceTypeSeparator. The
 * getters and setters pass the text through unchanged.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Navigation;
using System.Web.UI.WebControls.WebParts;
using System.Globalization;
using System.Text.RegularExpressions;
using System.ComponentModel;

namespace BrineRia.SharePointExtensions.Provisioning.Utilities
{
	internal static class AudienceUtility
	{
		#region Constants
		/// <summary>
		/// Separates the global, distribution-list and SharePoint-group sections of the audience
		/// text, in that order.
		/// </summary>
		private static readonly string AudienceSeparator = ";;";
		/// <summary>
		/// Key in a navigation node's Properties under which the audience text is stored.
		/// </summary>
		private static readonly string TargetAudiencesNavigationProperty = "Audience";
        /// <summary>
        /// Field ID used to find the audience field on a list item; the get and set methods check
        /// that the field exists before using it.
        /// </summary>
        private static readonly Guid TargetAudiencesFieldId = new Guid("61cbb965-1e04-4273-b658-eedaa662f48d");
		#endregion 

		#region GetAudienceType
		/// <summary>
		/// Matching is exact and case-sensitive, so "global" or a null value falls through every
		/// case and raises a plain Exception.
		/// </summary>
		internal static AudienceType GetAudienceType(string audience)
		{
			switch (audience)
			{
				case "Global":
					return AudienceType.Global;
				
				case "DL":
				case "DistributionList":
					return AudienceType.DistributionList;
				
				case "SharePointGroup":
				case "SPGroup":
					return AudienceType.SharePointGroup;
			}

			throw new Exception("Unknown audience");
		}
		#endregion

		#region GetAudienceIDsFromText

		/// <summary>
		/// Returns the total number of entries found, for example "a,b;;cn=x\ncn=y;;g1" gives
		/// globals [a,b], names [cn=x, cn=y], groups [g1] and returns 5.
		/// </summary>
		internal static int GetAudienceIDsFromText(string audienceTextRepresentation, out string[] globalAudienceIDs, out string[] dlDistinguishedNames, out string[] sharePointGroupNames)
		{
			if (audienceTextRepresentation == null)
				throw new ArgumentNullException("audienceTextRepresentation");

			string[] audiences = Regex.Split(audienceTextRepresentation, AudienceSeparator);

			// Input with more than three ";;" sections is rejected before any out parameter is
			// set.
			if (audiences.Length > 3)
				throw new ArgumentException(
					String.Format(CultureInfo.InvariantCulture,
					"Invalid audience",
					audienceTextRepresentation),
					"audienceTextRepresentation"
					);

			globalAudienceIDs = null;
			dlDistinguishedNames = null;
			sharePointGroupNames = null;

			if (audienceTextRepresentation.Contains(";;"))  // 2010
			{
				// A section that is empty or only whitespace leaves its array null; the lines
				// below turn it into an empty array.
				if (audiences.Length > 0 && audiences[0].Trim().Length > 0)
				{
					globalAudienceIDs = audiences[0].Split(',');
				}
				if (audiences.Length > 1 && audiences[1].Trim().Length > 0)
				{
					dlDistinguishedNames = Regex.Split(audiences[1], "\n");
				}
				if (audiences.Length > 2 && audiences[2].Trim().Length > 0)
				{
					sharePointGroupNames = audiences[2].Split(',');
				}
			}
			//  2007 format
			else if (audienceTextRepresentation.Length > 0)
			{
				// Text with no ";;" is read as quoted global IDs only: "'id1','id2'" splits on
				// "','" and "'" into "", id1, id2, "", and dropping the empty parts leaves [id1,
				// id2].
				globalAudienceIDs = audienceTextRepresentation.Split(new string[] { "','", "'" }, StringSplitOptions.RemoveEmptyEntries);
			}


			// Callers always get non-null arrays, so an empty input string yields three empty
			// arrays and a count of 0.
			globalAudienceIDs = globalAudienceIDs == null ? new string[] { } : globalAudienceIDs;
			dlDistinguishedNames = dlDistinguishedNames == null ? new string[] { } : dlDistinguishedNames;
			sharePointGroupNames = sharePointGroupNames == null ? new string[] { } : sharePointGroupNames;


			return globalAudienceIDs.Length + dlDistinguishedNames.Length + sharePointGroupNames.Length;
		}
		#endregion 

		#region GetAudienceIDsAsText
		/// <summary>
		/// Reverses GetAudienceIDsFromText: (["a","b"], null, ["g"]) gives "a,b;;;;g". It returns
		/// an empty string only when all three arrays are null or empty.
		/// </summary>
		public static string GetAudienceIDsAsText(string[] globalAudienceIDs, string[] dlDistinguishedNames, string[] sharePointGroupIDs)
		{
			if ((globalAudienceIDs == null ? 0 : globalAudienceIDs.Length) + (dlDistinguishedNames == null ? 0 : dlDistinguishedNames.Length) + (sharePointGroupIDs == null ? 0 : sharePointGroupIDs.Length) == 0)
				return string.Empty;

			return GetSelectedAudiencesIDsTextRepresentation(AudienceType.Global, globalAudienceIDs) + AudienceSeparator + GetSelectedAudiencesIDsTextRepresentation(AudienceType.DistributionList, dlDistinguishedNames) + AudienceSeparator + GetSelectedAudiencesIDsTextRepresentation(AudienceType.SharePointGroup, sharePointGroupIDs);
		}


		/// <summary>
		/// Joins the IDs with the separator for their type, so DistributionList ["cn=a","cn=b"]
		/// gives "cn=a\ncn=b". A null array gives an empty string, but an undefined enum value
		/// throws first.
		/// </summary>
		internal static string GetSelectedAudiencesIDsTextRepresentation(AudienceType targetType, string[] audienceIDs)
		{
			if (!Enum.IsDefined(typeof(AudienceType), targetType))
				throw new InvalidEnumArgumentException("Invalid Audience type", (int)targetType, typeof(AudienceType));

			if (audienceIDs == null) return string.Empty;

			StringBuilder sb = new StringBuilder();
			if (audienceIDs.Length > 0)
				sb.Append(audienceIDs[0]);

			string sep = GetAudienceTypeSeparator(targetType);

			for (int i = 1; i < audienceIDs.Length; i++)
			{
				sb.Append(sep);
				sb.Append(audienceIDs[i]);
			}

			return sb.ToString();
		}

		/// <summary>
		/// These separators must match the ones GetAudienceIDsFromText splits on: commas for
		/// globals and groups, and a newline for distribution lists.
		/// </summary>
		private static string GetAudienceTypeSeparator(AudienceType audienceType)
		{
			if (!Enum.IsDefined(typeof(AudienceType), audienceType))
				throw new InvalidEnumArgumentException(
					"Invalid audience type",
					(int)audienceType,
					typeof(AudienceType));

			switch (audienceType)
			{
				case AudienceType.Global:
					return ",";

				case AudienceType.DistributionList:
					return "\n";

				case AudienceType.SharePointGroup:
					return ",";

				default:
					throw new ArgumentException(
						String.Format(CultureInfo.InvariantCulture,
						"Invalid audience type",
						audienceType),
						"audienceType"
					);
			}
		}
		#endregion 

		#region GetAudienceOfWebPart

		/// <summary>
		/// Returns the web part's AuthorizationFilter as it is, without parsing it.
		/// </summary>
		internal static string GetAudienceOfWebPart(WebPart webpart)
		{
			return webpart.AuthorizationFilter;
		}
		#endregion

		#region SetAudienceOfWebPart

		/// <summary>
		/// Always returns true; the value is stored without any check.
		/// </summary>
		internal static bool SetAudienceOfWebPart(WebPart webpart, string audience)
		{
			webpart.AuthorizationFilter = audience;

			return true;
		}
		#endregion

		#region GetAudienceOfNavigation
		/// <summary>
		/// Returns the Target Audiences for the given node
		/// </summary>
		/// <param name="node">
		/// The Navigation node
		/// </param>
		/// <returns>
		/// A sting representing the AudienceID if defined
		/// </returns>
		internal static string GetAudienceOfNavigation(SPNavigationNode node)
		{
			// A node without the property gives null rather than throwing.
			if (!node.Properties.ContainsKey(TargetAudiencesNavigationProperty))
				return null;
			else
				return (string)node.Properties[TargetAudiencesNavigationProperty];
		}
		#endregion

		#region SetAudienceOfNavigation
		/// <summary>
		/// Sets the Target Audiences for the given node
		/// </summary>
		/// <param name="node">
		/// The Navigation node
		/// </param>
		/// <param name="audience">
		/// A String representing the AudienceIDs
		/// </param>
		/// <returns>
		/// True if the operation succeeds
		/// </returns>
		internal static bool SetAudienceOfNavigation(SPNavigationNode node, string audience)
		{
			// Adds the key or overwrites it; this method does not call Update on the node.
			node.Properties[TargetAudiencesNavigationProperty] = audience;

			return true;
		}
		#endregion

		#region GetAudienceOfListItem
		/// <summary>
		/// Returns the Target Audiences for the given list item.
		/// </summary>
		/// <param name="item">
		/// The Sharepoint list item
		/// </param>
		/// <returns>
		/// A string representing the AudienceIDs if defined
		/// </returns>
		internal static string GetAudienceOfListItem(SPListItem item)
		{
			// Returns null when the item has no audience field.
			if (!FieldUtility.ContainsField(item, TargetAudiencesFieldId))
				return null;

			object audience = item[TargetAudiencesFieldId];

			// The value ";;;;;;", like null, is treated as having no audience and gives null.
			if (audience != null && audience.ToString() != ";;;;;;")  // 2010
				return audience.ToString();

			return null;
		}
		#endregion

		#region SetAudienceOfListItem
		/// <summary>
		/// Sets the Target Audiences for the given list item
		/// </summary>
		/// <param name="item">
		/// The Sharepoint list item
		/// </param>
		/// <param name="audience">
		/// A string representing the Audience
		/// </param>
		/// <returns>
		/// True if the operation succeeds
		/// </returns>
		internal static bool SetAudienceOfListItem(SPListItem item, string audience)
		{
			// Returns false and writes nothing when the field is missing; the item itself is not
			// updated here.
			if (!FieldUtility.ContainsField(item, TargetAudiencesFieldId))
				return false;

			item[TargetAudiencesFieldId] = audience;
			return true;
		}
		#endregion
	}//Class AudienceUtility
}//Namespace BrineRia.SharePointExtensions.Provisioning.Utilities
