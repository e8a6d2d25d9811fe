/*
 * Declares a sender-and-EventArgs handler type for a finished animation.
 */
using System;

namespace YoshiLib.Animation
{
	public delegate void AnimationFinishedEventHandler(object sender, EventArgs e);
}
