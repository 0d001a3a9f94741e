// Stands in for the company API that the app calls. Start it with --urls http://127.0.0.1:<port>.
ApiServer.ApiServerApp.Create(args).Run();
