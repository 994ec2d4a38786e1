using System;
using elnoTo.Agents;
using elnoTo.Common;
using Xunit;

namespace elnoTo.Tests
{
    [Collection("Program")]
    public class ScheduleWindowTests
    {
        public ScheduleWindowTests(ProgramFixture program)
        {
        }

        [Fact]
        public void TheITunesAgentIsRestartedInsideTheWindowAndNotOutsideIt()
        {
            // behind the licence check: the iTunes agent (gated) is taken as running, the scheduler's work is called
            AgentBase iTunes = ServerState.AgentHost.GetAgent<ITunesAgent>();
            string setting = ServerState.Config.GetParameter(ParameterNames.AirPortActivationFlags);
            try
            {
                iTunes.Status.State = AgentStatus.AgentStates.Running;
                ServerState.Config.SetParameter(ParameterNames.AirPortActivationFlags, DateTime.Now.AddHours(1).Ticks.ToString());
                PastLicence.PerformTask<ScheduleWindowAgent>();
                Assert.Equal(AgentStatus.AgentStates.Running, iTunes.Status.State);

                ServerState.Config.SetParameter(ParameterNames.AirPortActivationFlags, DateTime.Now.AddSeconds(-2).Ticks.ToString());
                PastLicence.PerformTask<ScheduleWindowAgent>();
                // stopped and started again: the start is refused by the licence, so it waits Loaded
                Assert.Equal(AgentStatus.AgentStates.Loaded, iTunes.Status.State);
                Assert.Contains(ServerState.Messages.GetMessages(10), m => m.Title == "AirPort Monitor Restart" && m.Text == "Restarting All Agents");
            }
            finally
            {
                iTunes.Status.State = AgentStatus.AgentStates.Loaded;
                ServerState.Config.SetParameter(ParameterNames.AirPortActivationFlags, setting);
            }
        }
    }
}
