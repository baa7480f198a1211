// Stand-in for the course server: `dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080`.
using Server;

CourseServer.Create(args).App.Run();
