/*
 * Message contracts: IMessageObject exposes the sender requirement a mail sender must meet, and
 * ISimpleMessageObject exposes sender, recipient list, subject and body.
 */
using System.Collections.Generic;

namespace BrineRia.SharePointExtensions.Mail{
	/// <summary>
	/// IMessageObject
	/// </summary>
	public interface IMessageObject{
		SenderRequirement Requires {
			get;
		}
	}

	/// <summary>
	/// ISimpleMessageObject
	/// </summary>
	public interface ISimpleMessageObject {
		
		string From {
			get;
		}
		
		IList<string> To {
			get;
		}
		
		string Subject {
			get;
		}
		
		string Body {
			get;
		}

	}

}
