using System;
using System.Collections.Generic;

namespace Welralix.Cayra.Model
{
	public class NavigationEventArgs : EventArgs
	{
		private readonly Selection step;

		public NavigationEventArgs(Selection step)
		{
			this.step = step;
		}

		/// <summary>
		/// The selection navigated to.
		/// </summary>
		public Selection Step { get { return step; } }
	}

	/// <summary>
	/// Browser-like history of selections: a jump drops the forward steps, Back and Forward move
	/// through the rest. Every move raises Navigate.
	/// </summary>
	public class NavigationHistory
	{
		private readonly List<Selection> steps = new List<Selection>();
		private int current = -1;

		public event EventHandler<NavigationEventArgs> Navigate;

		/// <summary>
		/// Returns false and does nothing when the selection equals the current step.
		/// </summary>
		public bool AddJump(Selection selection)
		{
			if (current >= 0 && steps[current].Equals(selection))
				return false;

			steps.RemoveRange(current + 1, steps.Count - current - 1);
			steps.Add(Copy(selection));
			current++;
			OnNavigate();
			return true;
		}

		/// <summary>
		/// A copy of the current step, so callers may change it; empty before the first jump.
		/// </summary>
		public Selection GetCurrent()
		{
			return current < 0 ? new Selection() : Copy(steps[current]);
		}

		public bool CanMoveBack()
		{
			return current > 0;
		}

		public bool CanMoveForward()
		{
			return current < steps.Count - 1;
		}

		public void Back()
		{
			if (!CanMoveBack())
				return;
			current--;
			OnNavigate();
		}

		public void Forward()
		{
			if (!CanMoveForward())
				return;
			current++;
			OnNavigate();
		}

		private void OnNavigate()
		{
			if (Navigate != null)
				Navigate(this, new NavigationEventArgs(GetCurrent()));
		}

		private static Selection Copy(Selection selection)
		{
			Selection copy = new Selection();
			copy.Add(selection);
			return copy;
		}
	}
}
