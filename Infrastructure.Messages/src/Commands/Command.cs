/*
 * Abstract serializable base for command messages, each carrying a public integer
 * ProcessIdentifier field.
 */
using System;

namespace Infrastructure.Messages.Commands
{
	[Serializable]
	public abstract class Command 
	{
		public int ProcessIdentifier;
	}
}
