using System;
using System.Reflection;

/// <summary>
/// internal 클래스(LauncherSelfUpdate, Download)를 리플렉션으로 부른다. Mono 는 InternalsVisibleTo 를
/// 확인할 때 런처의 WPF 어셈블리 특성(ThemeInfo)을 풀지 못해 테스트 호스트를 멈추기 때문이다.
/// </summary>
static class Internal
{
    static Type Type(string name) => typeof(FileInfoStore).Assembly.GetType(name, true);

    public static object New(string type, params object[] args) => Activator.CreateInstance(Type(type), args);

    public static object Call(string type, object target, string method, params object[] args)
    {
        try
        {
            return Type(type).GetMethod(method).Invoke(target, args);
        }
        catch (TargetInvocationException ex)
        {
            throw ex.InnerException;
        }
    }
}
