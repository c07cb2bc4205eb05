// Placeholder for json2.jsx, the JSON library the After Effects scripts load. Not in the first commit.
