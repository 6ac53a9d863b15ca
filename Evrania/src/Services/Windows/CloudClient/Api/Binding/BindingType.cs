/*
 * Tags a binding as single-step, or first or second of two steps.
 */
using System;

namespace Evrania.Services.Windows.CloudClient.Api.Binding
{
	[Serializable]
	public enum BindingType
    {
		SingleStep = 1,
		FirstStep = 2,
		SecondStep = 3
	}
}
