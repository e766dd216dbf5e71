// Stand-in for the GalviTec server: serves the client's contract for real, in memory.
using GalviTec.Server;

ServerApp.Build(args).Run();
