/*
 * Adds nothing to ClimbableTrigger; all behaviour is inherited unchanged.
 */
using Elnevel.Entity;

namespace Elnevel.World
{
	public class LadderTrigger : ClimbableTrigger { }
}
