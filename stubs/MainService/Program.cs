// 替身：替代真实后端 MainService 的启动入口（监听地址取 --urls，默认见 README：http://localhost:5080）。
using MainService;

var app = MainServiceApp.Build(args);
app.Run();
