// Stand-in for the RMM Socket.IO server that QuaneVex.RemoteManagement (336) connects to.
// It binds to 127.0.0.1, accepts the client (query containerId and token), and plays the commands
// of a JSON file the user writes: each entry is emitted as a "room" or "data" event, in order,
// after the previous one was answered. The first one (a room JOIN_ROOM, as in the example) is
// offered again every second until the client answers it: the client listens only once its
// connect has returned, and the server plays the session once the client has joined. Every "call"
// the client makes (joinRoom, leaveRoom, data replies) is printed as one JSON line on stdout.
// Nothing in it knows the answers.
//
//   node server.js <port> <commands.json> [--exit-when-done]
//
// commands.json: [ {"event":"room","payload":{"roomId":"r1","command":"JOIN_ROOM"}},
//                  {"event":"data","payload":{"roomId":"r1","data":{"sessionId":"s1",
//                    "commandType":"LIST_FOLDER","skipCredentials":true,"credentials":{},
//                    "requestPayload":{"File":{"Path":"/tmp","Type":"DIRECTORY"}}}}} ]
const { Server } = require("socket.io");
const fs = require("fs");

const port = parseInt(process.argv[2] || "3939", 10);
const commands = JSON.parse(fs.readFileSync(process.argv[3] || "commands.json", "utf8"));
const exitWhenDone = process.argv.includes("--exit-when-done");

const io = new Server(port, { cors: { origin: "*" } });
console.log(JSON.stringify({ listening: port }));

io.on("connection", (socket) => {
  const query = socket.handshake.query;
  console.log(JSON.stringify({ connected: { containerId: query.containerId, token: query.token } }));
  let next = 0;
  let joined = false; // the client answered the first event: it is listening
  let offer = null;
  let repeats = 0; // first events sent again; their answers after the first do not advance the list
  let firstAnswer = null;
  const sendNext = () => {
    if (next >= commands.length) {
      if (exitWhenDone) {
        console.log(JSON.stringify({ done: true }));
        socket.disconnect(true);
        setTimeout(() => process.exit(0), 200);
      }
      return;
    }
    const c = commands[next++];
    console.log(JSON.stringify({ sent: c }));
    socket.emit(c.event, c.payload);
    // room events get a joinRoom/leaveRoom call; data events a "data" call
    if (!joined) {
      offer = setInterval(() => {
        repeats++;
        console.log(JSON.stringify({ resent: c }));
        socket.emit(c.event, c.payload);
      }, 1000);
    }
  };
  socket.on("call", (method, data) => {
    console.log(JSON.stringify({ call: method, data }));
    if (!joined) {
      joined = true;
      firstAnswer = method;
      clearInterval(offer);
    } else if (repeats > 0 && method === firstAnswer) {
      repeats--;
      return;
    }
    repeats = 0; // offers still unanswered came before the client listened
    sendNext();
  });
  socket.on("disconnect", (reason) => {
    clearInterval(offer);
    console.log(JSON.stringify({ disconnected: reason }));
  });
  sendNext();
});
