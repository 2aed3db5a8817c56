/*
 * A condition that passes at random, with the chance set by Percentage. It draws from a Random
 * instance owned by the condition on each check.
 */
using System;
using System.ComponentModel;
using System.Text;
using BrineRia.Common.Utils;
using BrineRia.SharePointExtensions.Provisioning.Engine;

namespace BrineRia.SharePointExtensions.Provisioning.Conditions
{
	[SetupCondition("Random")]
	public sealed class RandomCondition : BaseCondition
	{
		private Random random = new System.Random();

		public RandomCondition()
			: base("Random")
		{ }

		[Browsable (true)]
		public int Percentage {
			get;
			set;
		}

		public override bool Check(SetupContext context)
		{

			bool result = false;
			double percent = this.Percentage / 100.0;
			//	Get A random number between 0 and 1;
			double rand = random.NextDouble();
			// NextDouble returns values in [0,1), so Percentage 25 passes when the draw is at most
			// 0.25. A value of 0 passes only on an exact 0.0 draw, and 100 or more always passes.
			result = (rand <= percent);
			return result;
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder("[RANDOM:");
			sb.Append("]");
			return sb.ToString();
		}
	}
}
