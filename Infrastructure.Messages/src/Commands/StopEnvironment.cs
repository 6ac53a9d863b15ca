/*
 * Serializable concrete command that adds no fields, so it carries only the inherited
 * ProcessIdentifier.
 */
using System;

namespace Infrastructure.Messages.Commands
{
	[Serializable]
	public class StopEnvironment : Command 
	{
	}
}
