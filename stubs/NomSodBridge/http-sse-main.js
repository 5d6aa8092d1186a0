// Stand-in for NomSod's background bridge (dist/src/http-sse-main.js, which the desktop client
// starts with node.exe from beside its exe): it says that it started and runs until it is ended.
console.log("NomSod bridge stand-in started, pid " + process.pid);
setInterval(function () {}, 60 * 60 * 1000);
