/*
 * Drives the publisher through one sample model. It publishes time step 0 through the application
 * object and time step 1 through the data set, and prints every server tag after each publish. It
 * then reads the project's active connection ID before and after HandleProjectClosing, all on the
 * one shared Instance.
 */
using System;

using Syrofen.SCADA.Domain.OPC;

namespace Syrofen.Water.OPCResultsPublishing.Example
{
    /// <summary>
    /// Publishes two time steps of the sample model as the modeling application does, and prints
    /// the OPC server's tags after each.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var model = new SampleModel();
            OPCResultsPublisher publisher = OPCResultsPublisher.Instance;

            Console.WriteLine("Publishing time step 0 of the selected scenario:");
            publisher.PublishTimeStep(model.Application, model.ScenarioID, 0);
            PrintTags(model.Server);
            Console.WriteLine("Active connection ID: " + publisher.GetActiveConnectionID(model.Project));

            Console.WriteLine("Publishing time step 1 through the data set:");
            publisher.PublishTimeStep(model.DataSet, model.ScenarioID, 1);
            PrintTags(model.Server);

            publisher.HandleProjectClosing(model.Project);
            Console.WriteLine("Active connection ID after the project closed: " + publisher.GetActiveConnectionID(model.Project));
        }

        private static void PrintTags(OPCServer server)
        {
            foreach (OPCTag tag in server.Tags)
            {
                // A tag that no publish has written still has a null Value, so it prints as "(not
                // written)".
                Console.WriteLine("  " + tag.Name + " = " + (tag.Value ?? "(not written)"));
            }
        }
    }
}
