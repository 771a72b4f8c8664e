/*
 * The host's part: hands the agent its base, scans the address given and prints the reports.
 */
using System;
using System.Net;
using AgentSupport;
using Fendavel.MInfraIS2;

using var worker = new HttpAgentWorker(new AgentHost(Console.Out));
worker.Start(IPAddress.Parse(args[0]));
return worker.WaitForCompletion(60000) ? 0 : 1;
