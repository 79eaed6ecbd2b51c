/*
 * Starts the stand-in server that plays the four outside translation services on this machine.
 * Start it with --urls http://127.0.0.1:PORT; the README lists the values it accepts.
 */
using OptiLanguageMaster.StandIn;

StandInServer.Create(args).Run();
