namespace Belrotor.PcPos.Core
{
    //
    // Summary:
    //     Encapsulates a method that has no parameters and returns a value of the type
    //     specified by the T parameter.
    //
    // Parameters:
    //   T:
    //     The type of the return value of the method that this delegate encapsulates.
    //
    // Returns:
    //     The return value of the method that this delegate encapsulates.
    public delegate T Func<T>();
    //
    // Summary:
    //     Encapsulates a method that has one parameter and returns a value of the type
    //     specified by the TResult parameter.
    //
    // Parameters:
    //   T:
    //     The type of the parameter of the method that this delegate encapsulates.
    //
    //   TResult:
    //     The type of the return value of the method that this delegate encapsulates.
    //
    //   arg:
    //     The parameter of the method that this delegate encapsulates.
    //
    // Returns:
    //     The return value of the method that this delegate encapsulates.
    public delegate TResult Func<in T, out TResult>(T arg);
    //
    // Summary:
    //     Encapsulates a method that has two parameters and returns a value of the type
    //     specified by the TResult parameter.
    //
    // Parameters:
    //   T1:
    //     The type of the first parameter of the method that this delegate encapsulates.
    //
    //   T2:
    //     The type of the second parameter of the method that this delegate encapsulates.
    //
    //   TResult:
    //     The type of the return value of the method that this delegate encapsulates.
    //
    //   arg1:
    //     The first parameter of the method that this delegate encapsulates.
    //
    //   arg2:
    //     The second parameter of the method that this delegate encapsulates.
    //
    // Returns:
    //     The return value of the method that this delegate encapsulates.
    public delegate TResult Func<in T1, in T2, out TResult>(T1 arg1, T2 arg2);
}
