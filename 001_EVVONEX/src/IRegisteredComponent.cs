using System;

/// <summary>
/// Reports the base type used to register the component.
/// </summary>
public interface IRegisteredComponent
{
    Type GetRegisteredComponentBaseClassType();
}
