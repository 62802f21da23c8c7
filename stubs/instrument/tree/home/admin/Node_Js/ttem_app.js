// ttem_app.js of the instrument stand-in (stubs/instrument): the program reads only its version line.
const version = "9.9.9-standin";
console.log("tTEM web app " + version);
