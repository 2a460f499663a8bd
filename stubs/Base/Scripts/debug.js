var debug = 'not minified';
