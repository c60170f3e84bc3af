// Stand-in for the Unity engine's test tools: [UnityTest] makes NUnit 3 run a method returning
// IEnumerator as a test, stepping whole frames of EngineLoop for each yield.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NUnit.Framework;
using NUnit.Framework.Interfaces;
using NUnit.Framework.Internal;
using NUnit.Framework.Internal.Builders;
using NUnit.Framework.Internal.Commands;

namespace UnityEngine.TestTools
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class UnityTestAttribute : NUnitAttribute, ISimpleTestBuilder, IImplyFixture, IWrapTestMethod
    {
        /// <summary>A test that runs more frames than this fails.</summary>
        public const int MaxFrames = 200000;

        /// <summary>Stand-in only: as the engine's test runner, fail a test when an error or exception was logged during it.</summary>
        public static bool FailOnLoggedErrors = true;

        public TestMethod BuildFrom(IMethodInfo method, Test suite)
        {
            // An expected result lets NUnit accept the non-void method; the command below ignores it.
            var parms = new TestCaseParameters(Array.Empty<object>()) { ExpectedResult = null };
            return new NUnitTestCaseBuilder().BuildTestMethod(method, suite, parms);
        }

        public TestCommand Wrap(TestCommand command) => new EnumeratorCommand(command);

        private sealed class EnumeratorCommand : DelegatingTestCommand
        {
            public EnumeratorCommand(TestCommand inner) : base(inner)
            {
            }

            public override TestResult Execute(TestExecutionContext context)
            {
                int errorsBefore = Debug.loggedErrors.Count;
                try
                {
                    // Carries out the scene load asked for in [SetUp] and runs Start on the new objects.
                    EngineLoop.Frame();
                    IEnumerator test;
                    try
                    {
                        test = (IEnumerator)Test.Method.MethodInfo.Invoke(context.TestObject, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        throw e.InnerException;
                    }
                    Run(test);
                    var errors = Debug.loggedErrors.Skip(errorsBefore).ToList();
                    if (FailOnLoggedErrors && errors.Count > 0)
                        Assert.Fail("Unhandled log message: " + string.Join(Environment.NewLine, errors));
                    context.CurrentResult.SetResult(ResultState.Success);
                }
                catch (Exception e)
                {
                    context.CurrentResult.RecordException(e);
                }
                return context.CurrentResult;
            }

            // Each yield advances at least one whole frame; a nested IEnumerator runs to its end first.
            private static void Run(IEnumerator test)
            {
                var stack = new Stack<IEnumerator>();
                stack.Push(test);
                int frames = 0;
                while (stack.Count > 0)
                {
                    var top = stack.Peek();
                    if (!top.MoveNext()) { stack.Pop(); continue; }
                    if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                    float until = top.Current is WaitForSeconds w ? Time.time + w.seconds : float.NegativeInfinity;
                    do
                    {
                        if (++frames > MaxFrames) Assert.Fail($"The test ran more than {MaxFrames} frames.");
                        EngineLoop.Frame();
                    }
                    while (Time.time < until);
                }
            }
        }
    }
}
